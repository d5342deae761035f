/*
 * Checks JobSetting.UpdateFlowRate, which is given three concentrations and a fourth value,
 * against fixed ratios. Each stream's rate comes out as its ratio divided by its concentration,
 * times the net rate, and the solvent takes what remains of the net rate. The test then reads the
 * rates and Status back.
 */
using WpfApp1;
using Xunit;

namespace WpfApp1.Tests
{
    public class JobSettingTests
    {
        [Fact]
        public void StartupExampleJobSplitsTheNetRateOverEachStreamsConcentration()
        {
            var job = new JobSetting() { StreamRatio1 = 0.1, StreamRatio2 = 0.3, StreamRatio3 = 0.2, ResidenceTime = 10, SteadyStateVolume = 2000 };

            job.UpdateFlowRate(1, 2, 4, 500);

            Assert.Equal(3000, job.NetFlowRate, 9);
            Assert.Equal(0.1 / 1 * 3000, job.FlowRateOne, 9);
            Assert.Equal(0.3 / 2 * 3000, job.FlowRateTwo, 9);
            Assert.Equal(0.2 / 4 * 3000, job.FlowRateThree, 9);
            // Worked: 3000 − 300 − 450 − 150 = 2100, so the solvent fills the rest of the net
            // rate.
            Assert.Equal(3000 - 300 - 450 - 150, job.FlowRateSolvent, 9);
            Assert.Equal("In Queue", job.Status);
        }

        [Fact]
        public void StreamsPastTheNetRateLeaveANegativeSolventRate()
        {
            var job = new JobSetting() { StreamRatio1 = 0.5, StreamRatio2 = 0.5, StreamRatio3 = 0.5, ResidenceTime = 10 };

            job.UpdateFlowRate(1, 1, 1, 500);

            // Each stream is 0.5 × 3000 = 1500, so the solvent is 3000 − 4500. The result is not
            // clamped at zero.
            Assert.Equal(-1500, job.FlowRateSolvent, 9);
        }

        [Theory]
        [InlineData(0, 10)]
        [InlineData(0.1, 0)]
        public void ZeroRatioOrResidenceTimeSkipsTheCalculation(double ratio, double residenceTime)
        {
            var job = new JobSetting() { StreamRatio1 = 0.1, StreamRatio2 = 0.3, StreamRatio3 = 0.2, ResidenceTime = 10 };
            // A valid first run comes first, so the NaN checks below show that earlier rates are
            // not kept.
            job.UpdateFlowRate(1, 2, 4, 500);
            job.StreamRatio1 = ratio;
            job.ResidenceTime = residenceTime;

            job.UpdateFlowRate(1, 2, 4, 500);

            Assert.True(double.IsNaN(job.NetFlowRate));
            Assert.True(double.IsNaN(job.FlowRateOne));
            Assert.True(double.IsNaN(job.FlowRateSolvent));
            Assert.Equal("In Queue", job.Status);
        }
    }
}
