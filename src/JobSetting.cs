/*
 * Holds one job's settings: three stream ratios, a residence time and a steady-state volume.
 * UpdateFlowRate turns these, with the stream concentrations and reactor volume it is given, into
 * three stream rates, a solvent rate and a net rate, logs them, and marks the job "In Queue".
 * MainWindow's worker then reads the rates, moves Status on as the job runs, and waits on the
 * shared ToContinue event before each job is finished.
 */
using IRISCommon.PrintManager;
using System.Threading;
using System.ComponentModel;

namespace WpfApp1
{
    public class JobSetting : INotifyPropertyChanged
    {
        private double reactorVolume;
        private double streamConcentration1;
        private double streamConcentration2;
        private double streamConcentration3;
        private int jobid;
        /// <summary>
        /// Shared by every instance; the pre-increment gives the first job ID 1, the second 2, and
        /// so on.
        /// </summary>
        private static int jobCount = 0;

        /// <summary>
        /// One event for all jobs, starting unsignalled. Set releases a single waiter and then
        /// resets by itself. If it is set while nothing waits, it stays signalled and the next wait
        /// returns at once.
        /// </summary>
        public static AutoResetEvent ToContinue { get; private set; } = new AutoResetEvent(false);

        public JobSetting()
        {
            JobID = ++jobCount;
        }

        public int JobID
        {
            get { return jobid; }
            // Only the constructor assigns the ID.
            private set
            {
                jobid = value;
                NotifyPropertyChanged();
            }
        }

        private double streamRatio1 = 0;
        public double StreamRatio1
        {
            get { return streamRatio1; }
            set
            {
                streamRatio1 = value;
                NotifyPropertyChanged();
            }
        }

        private double streamRatio2 = 0;
        public double StreamRatio2
        {
            get { return streamRatio2; }
            set
            {
                streamRatio2 = value;
                NotifyPropertyChanged();
            }
        }

        private double streamRatio3 = 0;
        public double StreamRatio3
        {
            get { return streamRatio3; }
            set
            {
                streamRatio3 = value;
                NotifyPropertyChanged();
            }
        }

        private double residenceTime;
        public double ResidenceTime
        {
            get { return residenceTime; }
            set
            {
                residenceTime = value;
                NotifyPropertyChanged();
            }
        }

        /// <summary>
        /// Rates start as NaN, so a job whose rates were never computed fails Start_button's check,
        /// because every comparison with NaN is false.
        /// </summary>
        private double flowRateOne = double.NaN;
        public double FlowRateOne
        {
            get { return flowRateOne; }
            // Only UpdateFlowRate writes the rates.
            private set
            {
                flowRateOne = value;
                NotifyPropertyChanged();
            }
        }

        private double flowRateTwo = double.NaN;
        public double FlowRateTwo
        {
            get { return flowRateTwo; }
            private set
            {
                flowRateTwo = value;
                NotifyPropertyChanged();
            }
        }

        private double flowRateThree = double.NaN;
        public double FlowRateThree
        {
            get { return flowRateThree; }
            private set
            {
                flowRateThree = value;
                NotifyPropertyChanged();
            }
        }

        private double flowRateSolvent = double.NaN;
        public double FlowRateSolvent
        {
            get { return flowRateSolvent; }
            private set
            {
                flowRateSolvent = value;
                NotifyPropertyChanged();
            }
        }

        private double netFlowRate = double.NaN;
        public double NetFlowRate
        {
            get { return netFlowRate; }
            private set
            {
                netFlowRate = value;
                NotifyPropertyChanged();
            }
        }

        /// <summary>
        /// The worker divides this by NetFlowRate to get how long a job runs before it asks to
        /// continue.
        /// </summary>
        private double steadyStateVolume;

        public double SteadyStateVolume
        {
            get { return steadyStateVolume; }
            set
            {
                steadyStateVolume = value;
                NotifyPropertyChanged();
            }
        }

        /// <summary>
        /// The worker moves this through "Running", "Waiting For Continue" and "Done". It is set
        /// from the worker's thread, so PropertyChanged is raised there.
        /// </summary>
        private string status = "Pending";

        public string Status
        {
            get { return status; }
            set
            {
                status = value;
                NotifyPropertyChanged();
            }
        }

        private bool isContinue = false;

        public bool IsContinue
        {
            get { return isContinue; }
            set
            {
                isContinue = value;
                NotifyPropertyChanged();
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void NotifyPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// The concentrations and volume are kept in fields only so that PrintSetting can log them
        /// beside the rates derived from them.
        /// </summary>
        public void UpdateFlowRate(double c1, double c2, double c3, double v)
        {
            reactorVolume = v;
            streamConcentration1 = c1;
            streamConcentration2 = c2;
            streamConcentration3 = c3;
            // The product is zero when any ratio or the residence time is zero, and then no rates
            // are computed: all of them become NaN, so that Start_button refuses the job instead
            // of running it at rates left from an earlier calculation.
            if (StreamRatio1 * StreamRatio2 * StreamRatio3 * ResidenceTime != 0)
            {
                // Example: volume 500 and residence time 10 give 500 / 10 * 60 = 3000.
                NetFlowRate = reactorVolume / ResidenceTime * 60;

                // Each stream's rate is its ratio divided by its concentration, times the net
                // rate. With ratio 0.1, concentration 1 and net 3000, the rate is 300. A zero
                // concentration gives Infinity rather than an exception, and the solvent rate then
                // becomes negative infinity, which Start_button refuses.
                FlowRateOne = StreamRatio1 / streamConcentration1 * netFlowRate;
                FlowRateTwo = StreamRatio2 / streamConcentration2 * netFlowRate;
                FlowRateThree = StreamRatio3 / streamConcentration3 * netFlowRate;
                // The solvent makes up the remainder. With ratios 0.1, 0.3 and 0.2 at
                // concentration 1, the rates are 300, 900 and 600, so the solvent rate is 3000 -
                // 1800 = 1200. It goes negative when the streams together ask for more than the
                // net rate.
                FlowRateSolvent = netFlowRate - FlowRateOne - FlowRateTwo - FlowRateThree;
            }
            else
            {
                NetFlowRate = FlowRateOne = FlowRateTwo = FlowRateThree = FlowRateSolvent = double.NaN;
            }

            PrintSetting();
            // This status is set even when the rates came out NaN; Start_button's later check is
            // what refuses such a job.
            Status = "In Queue";
        }

        /// <summary>
        /// Writes one log line per job: the ID, the inputs and the resulting rates, with '#' and
        /// '|' as separators, so each rate can be matched to the values it came from.
        /// </summary>
        public void PrintSetting()
        {
            PrintLog.LogServer($"{JobID} => " +
                              $"#{ResidenceTime}/{reactorVolume}/60=>{NetFlowRate}(μL/min) : " +
                              $"{StreamRatio1}/{streamConcentration1}=>{FlowRateOne}|" +
                              $"{StreamRatio2}/{streamConcentration2}=>{FlowRateTwo}|" +
                              $"{StreamRatio3}/{streamConcentration3}=>{FlowRateThree} " +
                              $"#{FlowRateSolvent}#{SteadyStateVolume}#");
        }
    }
}
