/*
 * Hosts the sliding puzzle and runs each round as one two-phase transaction. Start creates a
 * WorkSet, shuffles the board and enlists the tile, grid, timeout and message workers. Stop ends
 * the work set with a YES vote, so the round commits only if every worker agrees; otherwise the
 * player's moves are undone and a failure message shows. A UI timer counts down the same
 * three-minute limit that the timeout worker checks. Restart, the Start menu item and F2 all stop
 * any running round before starting a new one.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;

using dalrabex.Transactions;

namespace dalrabex.TxPuzzle
{
	/// <summary>
	/// Zusammenfassung für MainForm.
	/// </summary>
	public class MainForm : System.Windows.Forms.Form
	{
		private dalrabex.TxPuzzle.TxPuzzleControl txPuzzleControl1;
		/// <summary>
		/// The current round's transaction: null until the first Start, then kept after it ends,
		/// since a second EndWork on it does nothing.
		/// </summary>
		private WorkSet _workSet;
		/// <summary>
		/// Set together with _timeOut in Start and read by timer_Tick for the countdown.
		/// </summary>
		private DateTime _startTime;
		private TimeSpan _timeOut;
		private System.Windows.Forms.Timer timer;
		private System.Windows.Forms.Label timeOutLabel;
		private System.Windows.Forms.Label timeOutText;
		private System.Windows.Forms.MainMenu mainMenu1;
		private System.Windows.Forms.MenuItem menuFile;
		private System.Windows.Forms.MenuItem menuStart;
		private System.Windows.Forms.MenuItem menuExit;
		private System.Windows.Forms.MenuItem menuItem1;
		private System.Windows.Forms.MenuItem menuItem3;
		private System.Windows.Forms.MenuItem menuAbout;
		private System.Windows.Forms.Button restartButton;
		private System.Windows.Forms.Button finishButton;


		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components;

		public MainForm()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			// components holds the timer, so disposing it also disposes the timer.
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code

		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(MainForm));
			this.txPuzzleControl1 = new dalrabex.TxPuzzle.TxPuzzleControl();
			this.restartButton = new System.Windows.Forms.Button();
			this.finishButton = new System.Windows.Forms.Button();
			this.timer = new System.Windows.Forms.Timer(this.components);
			this.timeOutLabel = new System.Windows.Forms.Label();
			this.timeOutText = new System.Windows.Forms.Label();
			this.mainMenu1 = new System.Windows.Forms.MainMenu();
			this.menuFile = new System.Windows.Forms.MenuItem();
			this.menuStart = new System.Windows.Forms.MenuItem();
			this.menuItem1 = new System.Windows.Forms.MenuItem();
			this.menuExit = new System.Windows.Forms.MenuItem();
			this.menuItem3 = new System.Windows.Forms.MenuItem();
			this.menuAbout = new System.Windows.Forms.MenuItem();
			this.SuspendLayout();
			// 
			// txPuzzleControl1
			// 
			this.txPuzzleControl1.Location = new System.Drawing.Point(8, 32);
			this.txPuzzleControl1.Name = "txPuzzleControl1";
			this.txPuzzleControl1.Size = new System.Drawing.Size(400, 300);
			this.txPuzzleControl1.TabIndex = 0;
			this.txPuzzleControl1.Text = "txPuzzleControl1";
			// 
			// restartButton
			// 
			this.restartButton.Location = new System.Drawing.Point(8, 336);
			this.restartButton.Name = "restartButton";
			this.restartButton.Size = new System.Drawing.Size(192, 23);
			this.restartButton.TabIndex = 1;
			this.restartButton.Text = "&Restart";
			this.restartButton.Click += new System.EventHandler(this.restartButton_Click);
			// 
			// finishButton
			// 
			this.finishButton.Location = new System.Drawing.Point(208, 336);
			this.finishButton.Name = "finishButton";
			this.finishButton.Size = new System.Drawing.Size(200, 23);
			this.finishButton.TabIndex = 0;
			this.finishButton.Text = "&Done!";
			this.finishButton.Click += new System.EventHandler(this.finishButton_Click);
			// 
			// timer
			// 
			this.timer.Tick += new System.EventHandler(this.timer_Tick);
			// 
			// timeOutLabel
			// 
			this.timeOutLabel.Location = new System.Drawing.Point(264, 8);
			this.timeOutLabel.Name = "timeOutLabel";
			this.timeOutLabel.Size = new System.Drawing.Size(64, 16);
			this.timeOutLabel.TabIndex = 2;
			this.timeOutLabel.Text = "Time Left:";
			// 
			// timeOutText
			// 
			this.timeOutText.Location = new System.Drawing.Point(328, 8);
			this.timeOutText.Name = "timeOutText";
			this.timeOutText.Size = new System.Drawing.Size(80, 16);
			this.timeOutText.TabIndex = 3;
			this.timeOutText.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
			// 
			// mainMenu1
			// 
			this.mainMenu1.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
																					  this.menuFile,
																					  this.menuItem3});
			// 
			// menuFile
			// 
			this.menuFile.Index = 0;
			this.menuFile.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
																					 this.menuStart,
																					 this.menuItem1,
																					 this.menuExit});
			this.menuFile.Text = "&File";
			// 
			// menuStart
			// 
			this.menuStart.Index = 0;
			this.menuStart.Text = "Start\tF2";
			this.menuStart.Click += new System.EventHandler(this.menuStart_Click);
			// 
			// menuItem1
			// 
			this.menuItem1.Index = 1;
			this.menuItem1.Text = "-";
			// 
			// menuExit
			// 
			this.menuExit.Index = 2;
			this.menuExit.Text = "&Exit\tAlt-F4";
			this.menuExit.Click += new System.EventHandler(this.menuExit_Click);
			// 
			// menuItem3
			// 
			this.menuItem3.Index = 1;
			this.menuItem3.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
																					  this.menuAbout});
			this.menuItem3.Text = "&Help";
			// 
			// menuAbout
			// 
			this.menuAbout.Index = 0;
			this.menuAbout.Text = "About ...";
			this.menuAbout.Click += new System.EventHandler(this.menuAbout_Click);
			// 
			// MainForm
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(418, 368);
			this.Controls.Add(this.timeOutText);
			this.Controls.Add(this.timeOutLabel);
			this.Controls.Add(this.finishButton);
			this.Controls.Add(this.restartButton);
			this.Controls.Add(this.txPuzzleControl1);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.KeyPreview = true;
			this.Menu = this.mainMenu1;
			this.Name = "MainForm";
			this.Text = "A 2-Phase Commit Puzzle";
			this.KeyDown += new System.Windows.Forms.KeyEventHandler(this.MainForm_KeyDown);
			this.Load += new System.EventHandler(this.MainForm_Load);
			this.ResumeLayout(false);

		}
		#endregion

		/// <summary>
		/// The main entry point for the application.
		/// </summary>
		[STAThread]
		static void Main() 
		{
			Application.Run(new MainForm());
		}

		private void finishButton_Click(object sender, System.EventArgs e)
		{
			// ending the puzzle before completing a puzzle is the same 
			// as not to complete a puzzle (i.e. cancelling)
			Stop();
		}

		private void MainForm_Load(object sender, System.EventArgs e)
		{
			// Nothing can be played or finished until a round is started.
			this.restartButton.Enabled = false;
			this.finishButton.Enabled = false;
			this.txPuzzleControl1.Enabled = false;
		}

		private void Start()
		{
			// configure and start workset properties...
			_startTime = System.DateTime.Now;
			_timeOut = TimeSpan.FromMinutes(3);

			// The WorkSet must exist before the workers are created. Its constructor puts it into
			// the call context, and the Worker base constructor joins the work set it finds there.
			// Register skips duplicates, so the explicit calls below add those workers only once.
			_workSet = new WorkSet();
			// Shuffling runs before the new tile worker is attached. The old worker, if any, is
			// finished and ignores new log entries, so the shuffle moves are never logged and an
			// abort only takes back the player's moves.
			txPuzzleControl1.Shuffle(100);
			_workSet.Register(txPuzzleControl1.Grid.CreateTileWorker());
			_workSet.Register(txPuzzleControl1.Grid.CreateGridWorker());
			TimeoutWorker tow = new TimeoutWorker();
			_workSet.Register(tow);
			// The deadline must be logged here; with an empty log the timeout worker's Prepare
			// would vote YES.
			tow.Start(_startTime, _timeOut);
			// Registered last, so on abort the failure message appears after the tile worker has
			// put the board back.
			_workSet.Register(new OutcomeContingentMessage(this));

			// configure and start gui properties...
			this.restartButton.Enabled = true;
			this.finishButton.Enabled = true;
			this.txPuzzleControl1.Enabled = true;
			this.timer.Start();
		}

		private void Stop()
		{
			if (_workSet != null)
			{
				// Votes YES. The grid worker turns it into NO if the puzzle is unsolved, and the
				// timeout worker does so if the time is up.
				_workSet.EndWork();
		
				// configure and stop gui properties...
				this.timer.Stop();
				this.restartButton.Enabled = false;
				this.finishButton.Enabled = false;
				this.txPuzzleControl1.Enabled = false;
			}
		}

		private void restartButton_Click(object sender, System.EventArgs e)
		{
			// Stopping first settles the running round, either committing it or undoing its moves
			// and showing its message, before the board is reshuffled.
			Stop();
			Start();
		}

		private void menuStart_Click(object sender, System.EventArgs e)
		{
			Stop();
			Start();
		}

		private void timer_Tick(object sender, System.EventArgs e)
		{
			// Time left is the limit minus the time elapsed. Example: after 3:05 the span is
			// -0:05, Ticks is negative, and the text reads "-00:05" in red.
			TimeSpan span = (_timeOut) - (System.DateTime.Now - _startTime);
			this.timeOutText.Text = string.Format("{0}{1:00}:{2:00}",(span.Ticks >= 0) ? "" : "-",System.Math.Abs(span.Minutes),System.Math.Abs(span.Seconds % 60));
			if (System.DateTime.Now - _startTime > _timeOut)
				this.timeOutText.ForeColor = Color.Red;
			else
				this.timeOutText.ForeColor = Color.Black;
		}

		private void MainForm_KeyDown(object sender, System.Windows.Forms.KeyEventArgs e)
		{
			// KeyPreview lets the form see F2 before the focused control. The menu text only shows
			// the key.
			if (e.KeyCode == Keys.F2)
			{
				Stop();
				Start();
				e.Handled = true;
			}
		}

		private void menuAbout_Click(object sender, System.EventArgs e)
		{
			using (AboutForm af = new AboutForm())
				af.ShowDialog(this);
		}

		private void menuExit_Click(object sender, System.EventArgs e)
		{
			this.Close();
		}
	}
}
