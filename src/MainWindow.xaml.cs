/*
 * Runs a queue of flow jobs on four serial-port pumps, with a valve control set up beside them.
 * Start_button computes every job's rates from the stream panels and the reactor volume and
 * refuses the whole batch if any rate is bad. Otherwise it queues the jobs, sends syringe settings
 * to the pumps and starts JobWorker on a task. JobWorker runs the jobs one at a time: it sets the
 * rates, starts the pumps, waits for TimerWorker to signal timerDone, then waits for
 * JobSetting.ToContinue, and stops the pumps. Stop_button and the worker's end coordinate through
 * jobCancellationTokenSource and jobQueue.
 */
using IRISCommon.PrintManager;
using IRISDevice.Serial.VICI;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Animation;
using WpfApp1;

namespace WpfApp1
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>

    public partial class MainWindow : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Each Start recomputes and queues these same objects in list order, so a job's Status
        /// keeps the previous run's value until UpdateFlowRate sets "In Queue".
        /// </summary>
        public List<JobSetting> Jobsettings { get; set; } = new List<JobSetting>();
        private Task JobAgent;
        private Task timerAgent;
        private CancellationTokenSource jobCancellationTokenSource;
        /// <summary>
        /// Stop_button and the end of JobWorker both replace this field, so code that needs a
        /// stable queue copies the reference first.
        /// </summary>
        private BlockingCollection<JobSetting> jobQueue = new BlockingCollection<JobSetting>();
        /// <summary>
        /// Set by TimerWorker when a job's run time has passed; JobWorker waits on it together with
        /// the cancellation token.
        /// </summary>
        private AutoResetEvent timerDone = new AutoResetEvent(false);

        private Pump streamOne;
        private Pump streamTwo;
        private Pump streamThree;
        private Pump streamSolvent;
        private bool pumpsActive = false;

        private double reactorVolume;
        public double ReactorVolume
        {
            get { return reactorVolume; }
            set
            {
                reactorVolume = value;
                NotifyPropertyChanged();
            }
        }

      
        public MainWindow()
        {
            InitializeComponent();
            this.DataContext = this;
            // The port names come from the application's config settings, one key for each pump.
            streamOne = new Pump(System.Configuration.ConfigurationManager.AppSettings["pumpOnePort"]);
            streamTwo = new Pump(System.Configuration.ConfigurationManager.AppSettings["pumpTwoPort"]);
            streamThree = new Pump(System.Configuration.ConfigurationManager.AppSettings["pumpThreePort"]);
            streamSolvent = new Pump(System.Configuration.ConfigurationManager.AppSettings["pumpFourPort"]);

            // The empty ID given to this controller is the ID the lookup below matches on.
            var settings = new List<Tuple<string, IRISDevice.Serial.VICIValco.ControllerType, int, int>>()
            {
                new Tuple<string, IRISDevice.Serial.VICIValco.ControllerType, int, int>("", IRISDevice.Serial.VICIValco.ControllerType.VICI, 6, 2)
            };
            IRISDevice.Serial.VICIValco.ViciValves viciValves = new IRISDevice.Serial.VICIValco.ViciValves(settings, System.Configuration.ConfigurationManager.AppSettings["valvePort"]);
            var valve = viciValves.Devices.Where(w => string.IsNullOrEmpty(w.ValveID)).FirstOrDefault();
            valvecontrol.SetValve(viciValves, (IRISDevice.Serial.VICIValco.VICIControl<IRISDevice.Serial.VICIValco.ValvePosition2>)valve);

            // The default job's rates stay NaN until Start_button calls UpdateFlowRate.
            Jobsettings.Add(new JobSetting() { StreamRatio1 = 0.1, StreamRatio2 = 0.3, StreamRatio3 = 0.2, ResidenceTime = 10, SteadyStateVolume = 2000 });
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void NotifyPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Every job is checked before anything is queued or sent, so a refused Start leaves the
        /// queue empty, the pumps untouched and the Start button enabled.
        /// </summary>
        private void Start_button(object sender, RoutedEventArgs e)
        {
            PrintLog.LogServer("Stream_Reagent_Name\tConcentration\tSyringe_ID\tStock_Volume\r\n");
            PrintLog.LogServer($"{StreamSettingOne.ReagentName} \t{StreamSettingOne.Concentration}\t{StreamSettingOne.SyringeID}\t{StreamSettingOne.Volume}");
            PrintLog.LogServer($"{StreamSettingTwo.ReagentName} \t{StreamSettingTwo.Concentration}\t{StreamSettingTwo.SyringeID}\t{StreamSettingTwo.Volume}");
            PrintLog.LogServer($"{StreamSettingThree.ReagentName} \t{StreamSettingThree.Concentration}\t{StreamSettingThree.SyringeID}\t{StreamSettingThree.Volume}");
            PrintLog.LogServer($"{StreamSettingSolvent.ReagentName} \t{StreamSettingSolvent.SyringeID}\t{StreamSettingSolvent.Volume}");
            // The reactor volume comes from the field behind ReactorVolume, so the value currently
            // bound in the window is used.
            Jobsettings.ForEach(f => f.UpdateFlowRate(StreamSettingOne.Concentration, StreamSettingTwo.Concentration, StreamSettingThree.Concentration, reactorVolume));

            // Flow rate check: a negative or uncomputed (NaN) solvent rate, or no net rate, is
            // refused.
            if (Jobsettings.Any(a => !(a.FlowRateSolvent >= 0) || !(a.NetFlowRate > 0)))
            {
                MessageBox.Show("FlowRate is negative or not set");
                return;
            }

            StartButton.IsEnabled = false;
            // BlockingCollection uses a FIFO queue by default, so the worker runs the jobs in list
            // order.
            Jobsettings.ForEach(f => jobQueue.Add(f));
            // Each setter on an open port waits 500 ms for the pump's reply. These twelve
            // assignments therefore hold the UI thread for about 6 s before the worker starts.
            streamOne.Diameter = StreamSettingOne.SyringeID;
            streamOne.Volume = StreamSettingOne.Volume;
            streamOne.Units = 2;

            streamTwo.Diameter = StreamSettingTwo.SyringeID;
            streamTwo.Volume = StreamSettingTwo.Volume;
            streamTwo.Units = 2;

            streamThree.Diameter = StreamSettingThree.SyringeID;
            streamThree.Volume = StreamSettingThree.Volume;
            streamThree.Units = 2;

            streamSolvent.Diameter = StreamSettingSolvent.SyringeID;
            streamSolvent.Volume = StreamSettingSolvent.Volume;
            streamSolvent.Units = 2;

            // Each run gets a fresh token source, which JobWorker copies as soon as it starts.
            jobCancellationTokenSource = new CancellationTokenSource();
            JobAgent = new Task(JobWorker, jobCancellationTokenSource.Token);
            JobAgent.Start();
        }

        /// <summary>
        /// Start is re-enabled at once, but the running worker stops its pumps on its own thread
        /// only after WaitAny sees the cancellation.
        /// </summary>
        private void Stop_button(object sender, RoutedEventArgs e)
        {
            StartButton.IsEnabled = true;
            JobSettingDatagrid.IsEnabled = true;

            jobCancellationTokenSource?.Cancel();
            jobQueue = new BlockingCollection<JobSetting>(); 
        }

        /// <summary>
        /// If this fires before any job is waiting, ToContinue stays signalled and the next job
        /// skips its wait for continue.
        /// </summary>
        private void OnChecked(object sender, RoutedEventArgs e)
        {
            JobSetting.ToContinue.Set();
        }

        /// <summary>
        /// The loop ends when its queue is empty or its token is cancelled. Every way out leads to
        /// the pump stops and cleanup after the loop.
        /// </summary>
        private void JobWorker()
        {
            // This run keeps its own token source and queue, so a Stop and a later Start's run
            // never change what it reads, and its end never touches the later run.
            var tokenSource = jobCancellationTokenSource;
            var queue = jobQueue;
            while (queue.Count != 0 && !tokenSource.IsCancellationRequested)
            {
                // Only this worker takes from its queue, so Take finds the job that Count saw.
                var job = queue.Take();

                // Update the flow rate of pump
                streamOne.Rate = job.FlowRateOne;
                // Each Rate setter waits 500 ms on an open port, so these four writes take about 2
                // s.
                streamTwo.Rate = job.FlowRateTwo;
                streamThree.Rate = job.FlowRateThree;
                streamSolvent.Rate = job.FlowRateSolvent;

                job.Status = "Running";
                streamOne.Start();
                streamTwo.Start();
                streamThree.Start();
                streamSolvent.Start();
                // The start commands are sent one after another without reading replies; this
                // pause lets the replies arrive before CheckStart collects whatever is buffered.
                Thread.Sleep(500);
                streamOne.CheckStart();
                streamTwo.CheckStart();
                streamThree.CheckStart();
                streamSolvent.CheckStart();

                // Run time in ms is steady-state volume / net rate * 60 * 1000. For example, 2000
                // / 3000 * 60 * 1000 = 40000. Convert.ToInt32 rounds the result and throws when it
                // is NaN or out of int range. The task takes no token: TimerWorker's Delay watches
                // it, and Start on a task whose token is already cancelled would throw here.
                timerAgent = new Task(() => TimerWorker(Convert.ToInt32(job.SteadyStateVolume / job.NetFlowRate * 60 * 1000)));
                timerAgent.Start();

                // WaitAny returns the index of a signalled handle, and the lowest index when
                // several are signalled. Putting the token at index 0 makes a cancellation win
                // over a finished timer.
                int signaled = WaitHandle.WaitAny(new WaitHandle[] { tokenSource.Token.WaitHandle, timerDone});

                if (signaled == 0)
                {
                    break;
                }

                job.Status = "Waiting For Continue";
                
                // ToContinue is shared by all jobs, so one signal releases exactly one job.
                signaled = WaitHandle.WaitAny(new WaitHandle[] { tokenSource.Token.WaitHandle, JobSetting.ToContinue});
                
                if (signaled == 0)
                {
                    break;
                }

                // Stop all the pump
                streamOne.Stop();
                streamTwo.Stop();
                streamThree.Stop();
                streamSolvent.Stop();
                // No CheckStop is called, so the stop replies stay buffered until the next Rate
                // setter's ReadExisting logs them along with its own reply.
                Thread.Sleep(500);
                job.Status = "Done";
            }
            // Stop all the pump
            streamOne.Stop();
            streamTwo.Stop();
            streamThree.Stop();
            streamSolvent.Stop();
            // These stops run on every exit. After a drained queue they repeat stops already sent;
            // after a cancellation they halt a job that is still running.
            Thread.Sleep(500);

            // The worker is not on the UI thread, so control changes go through the Dispatcher.
            // Start stays disabled when a later Start has begun another run meanwhile.
            StartButton.Dispatcher.BeginInvoke(new Action(() => { if (jobCancellationTokenSource == tokenSource) StartButton.IsEnabled = true; }));
            JobSettingDatagrid.Dispatcher.BeginInvoke(new Action(() => JobSettingDatagrid.IsEnabled = true));
            // Only this run's own source is cancelled, so a later Start's run is unaffected. If
            // Stop already cancelled it, calling Cancel again has no further effect.
            tokenSource.Cancel();
            // Starting with a fresh queue means leftover jobs are never run by the next Start. A
            // queue that Stop has already replaced, and a later Start may have filled, is kept.
            Interlocked.CompareExchange(ref jobQueue, new BlockingCollection<JobSetting>(), queue);
        }

        /// <summary>
        /// The token is read from the field when this runs, not from the run's copy. On
        /// cancellation, Wait throws an AggregateException, so timerDone is never set and the
        /// worker leaves through the token instead. A time of 0 returns at once.
        /// </summary>
        private void TimerWorker(int time)
        {
            PrintLog.LogServer($"Sleep for {time} ms");
            Task.Delay(time, jobCancellationTokenSource.Token).Wait();
            timerDone.Set();
        }

        /// <summary>
        /// Wraps one pump's serial port with text commands. Each setter stores its value and, only
        /// when the port is open, writes a "set" command, waits 500 ms and logs whatever reply has
        /// arrived. Start and Stop only write, and the Check methods only read.
        /// </summary>
        public class Pump
        {
            public string name;
            private readonly string portName;
            private System.IO.Ports.SerialPort comPort;
            private double diameter;
            private double volume;
            private double rate;
            private int units;
            public int status;
            public string pumpResponseStart;
            public string pumpResponseStop;

            public double Diameter
            {
                get { return diameter; }
                set
                {
                    diameter = value;
                    if (comPort.IsOpen)
                    {
                        // WriteLine adds SerialPort.NewLine, which is "\n" by default, after the
                        // "\r" already in the text, so each command ends in "\r\n".
                        comPort.WriteLine($"set diameter {diameter}\r");
                        Thread.Sleep(500);
                        // ReadExisting returns only what is buffered at that moment, so a reply
                        // slower than 500 ms is logged partly or not at all and is left for the
                        // next read.
                        PrintLog.LogServer(portName + ":DIA=" + comPort.ReadExisting());
                    }
                }
            }

            public double Volume
            {
                get { return volume; }
                set
                {
                    volume = value;
                    if (comPort.IsOpen)
                    {
                        comPort.WriteLine($"set volume {volume}\r");
                        Thread.Sleep(500);
                        PrintLog.LogServer(portName + ":VOL=" + comPort.ReadExisting());
                    }
                    
                }
            }

            public int Units
            {
                get { return units; }
                set
                {
                    units = value;
                    if (comPort.IsOpen)
                    {
                        comPort.WriteLine($"set units {units}\r");
                        Thread.Sleep(500);
                        PrintLog.LogServer(portName + ":Unit=" + comPort.ReadExisting());
                    }
                    
                }
            }

            public double Rate
            {
                get { return rate; }
                set
                {
                    rate = value;
                    if (comPort.IsOpen)
                    {
                        comPort.WriteLine($"set rate {rate}\r");
                        Thread.Sleep(500);
                        PrintLog.LogServer(portName + ":RAT=" + comPort.ReadExisting());
                    }
                    
                }
            }

            public Pump(string portName)
            {
                this.portName = portName;

                try
                {
                    comPort = new System.IO.Ports.SerialPort(portName)
                    {
                        BaudRate = 9800,
                        DataBits = 8,
                        StopBits = System.IO.Ports.StopBits.One,
                        Parity = System.IO.Ports.Parity.None,
                        Handshake = System.IO.Ports.Handshake.None
                    };
                    // If Open throws, comPort stays assigned but closed, so every command below is
                    // skipped by its IsOpen check.
                    comPort.Open();
                }
                catch (Exception)
                {
                    // The exception is not rethrown, so MainWindow keeps building with this pump
                    // inactive.
                    ErrorWindow errorwindow = new ErrorWindow(portName);
                    errorwindow.Show();
                }
            }

            public void Start()
            {
                // No reply is read here; CheckStart reads it later. Like the setters, a closed
                // port is skipped.
                if (comPort.IsOpen)
                {
                    comPort.WriteLine($"start\r");
                }

            }
            public void CheckStart()
            {
                if (comPort.IsOpen)
                {
                    // This collects everything received since the last read, not only the reply to
                    // start.
                    pumpResponseStart = comPort.ReadExisting();
                }
            }

            public void Stop()
            {
                if (comPort.IsOpen)
                {
                    comPort.WriteLine($"stop\r");
                }
            }
            public void CheckStop()
            {
                if (comPort.IsOpen)
                {
                    pumpResponseStop = comPort.ReadExisting();
                }
            }

            public void CheckStatus()
            {
                if (comPort.IsOpen)
                {
                    comPort.WriteLine("status\r");
                    Thread.Sleep(500);
                    // Convert.ToInt32 throws FormatException unless the whole reply is an integer,
                    // with surrounding whitespace allowed; an empty reply also throws.
                    status = Convert.ToInt32(comPort.ReadExisting());
                }
            }
        }

    }
    
}
