using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using System.IO;
using System.Reflection;

using dalrabex.Transactions;

namespace dalrabex.TxPuzzle
{
	/// <summary>
	/// Zusammenfassung für TxPuzzleControl.
	/// </summary>
	public class TxPuzzleControl : System.Windows.Forms.Control
	{
		private const int _htiles = 4;
		private const int _vtiles = 3;
		private Grid _grid;

		/// <summary> 
		/// Erforderliche Designervariable.
		/// </summary>
		private System.ComponentModel.Container components = null;

		public TxPuzzleControl()
		{
			InitializeComponent();

			// The resource name must match the embedded picture. If it does not, the stream is
			// null and the Bitmap constructor throws. A Bitmap needs its stream for as long as it is
			// drawn, so the grid cuts its tiles before the stream closes.
			using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("dalrabex.TxPuzzle.puzzlepic.jpg"))
			using (Bitmap bmp = new Bitmap(stream))
			{
				_grid = new Grid(bmp, _htiles, _vtiles);
			}

			_grid.GridChanged += new EventHandler(OnGridChanged);
			// A 400 x 300 control over 4 x 3 tiles gives 100-pixel square cells.
			this.Width = 400;
			this.Height = 300;
		}

		public Grid Grid
		{		
			get
			{
				return _grid;
			}
		}

		public void Shuffle(int iterations)
		{
			_grid.Shuffle(iterations);
		}

		/// <summary> 
		/// Die verwendeten Ressourcen bereinigen.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Vom Komponenten-Designer generierter Code
		/// <summary> 
		/// Erforderliche Methode für die Designerunterstützung. 
		/// Der Inhalt der Methode darf nicht mit dem Code-Editor geändert werden.
		/// </summary>
		private void InitializeComponent()
		{
			this.MouseMove += new System.Windows.Forms.MouseEventHandler(this.TxPuzzleControl_MouseMove);
			this.MouseDown += new System.Windows.Forms.MouseEventHandler(this.TxPuzzleControl_MouseDown);
		}
		#endregion

		protected override void OnPaint(PaintEventArgs pe)
		{
			_grid.Paint(pe.Graphics, new Rectangle(0,0,this.Size.Width, this.Size.Height));
			base.OnPaint (pe);
		}

		private void TxPuzzleControl_MouseDown(object sender, System.Windows.Forms.MouseEventArgs e)
		{
			// The control is disabled between games, so clicks neither move tiles nor get logged.
			if (!this.Enabled)
				return;

			// Pixels map to a cell by integer division; with 100-pixel cells, a click at (250,
			// 120) hits cell (2, 1).
			Place pt = new Place(e.X / (this.Width/_htiles), e.Y / (this.Height/_vtiles));
			if (_grid.CanMoveTile(pt))
				_grid.MoveTile(pt);			
		}

		private void TxPuzzleControl_MouseMove(object sender, System.Windows.Forms.MouseEventArgs e)
		{
			if (!this.Enabled)
				return;

			Place pt = new Place(e.X / (this.Width/_htiles), e.Y / (this.Height/_vtiles));
			if (_grid.CanMoveTile(pt))
				Cursor = Cursors.Hand;
			else
				Cursor = Cursors.No;
		}

		void OnGridChanged(object sender, EventArgs e)
		{
			// Redraws the whole board straight to the window after every move instead of waiting
			// for the next paint.
			using (Graphics g = Graphics.FromHwnd(this.Handle))
				_grid.Paint(g, new Rectangle(0,0,this.Size.Width, this.Size.Height));
		}

	}
}
