using System.ServiceProcess;
using System.Threading;
using System.Security.Principal;
using System.ComponentModel;

namespace SpeedTestSvc
{
	public class SpeedTestSvc : System.ServiceProcess.ServiceBase
    {
		private System.ComponentModel.IContainer components = null;
        public SpeedTestDll.SpeedTest speedTest = null;

        public SpeedTestSvc()
		{
			this.ServiceName = "SpeedTestSvc";
			InitializeComponent();
		}

		/// <summary>
		/// OnStart starts the speed test server and its monitor thread
		/// </summary>
		protected override void OnStart(string[] args)
		{
			speedTest = new SpeedTestDll.SpeedTest(49986, "SpeedTest Server");
			speedTest.Start();

			System.Threading.ThreadStart ts = new System.Threading.ThreadStart(MonitorThread);
			System.Threading.Thread t = new System.Threading.Thread(ts);
			t.Start();
		}

		/// <summary>
		/// OnStop is called when the service stops
		/// </summary>
		protected override void OnStop()
		{
			speedTest.Stop();
		}

		/// <summary> 
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose(disposing);
		}

		#region Component Designer generated code
		/// <summary> 
		/// Required method for Designer support - do not modify 
		/// </summary>
		private void InitializeComponent()
		{
			this.ServiceName = "SpeedTestSvc";
		}
		#endregion

		private void MonitorThread()
		{
			long iNextRunTime = 0;

			while (speedTest != null && speedTest.GetShuttingDown() == false)
			{
				System.Threading.Thread.Sleep(30000);

				if ((iNextRunTime >= 6 * 60 * 60 * 1000) || (iNextRunTime == 0))
				{
					iNextRunTime = 0;

					try
					{
					}
					catch
					{
					}
				}

				iNextRunTime += 30000;
			}
		}
	}
}
