/*
 * Holds the puzzle model, its grid participant and the about box. Grid cuts a picture into tiles
 * kept in a two-dimensional array, with one null cell as the hole, and moves a tile into the hole
 * when it is next to it. It logs each move as a TileVector to the attached TileWorker, so an abort
 * can replay the moves backwards through MoveTileByVector. GridWorker votes in the prepare phase
 * by checking whether every tile is back at the cell it was cut from. Place, Tile and TileVector
 * are the small value and record types these steps share.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;

using dalrabex.Transactions;

namespace dalrabex.TxPuzzle
{
	/// <summary>
	/// Zusammenfassung für AboutForm.
	/// </summary>
	public class AboutForm : System.Windows.Forms.Form
	{
		private System.Windows.Forms.Button button1;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.LinkLabel linkLabel1;
		/// <summary>
		/// Erforderliche Designervariable.
		/// </summary>
		private System.ComponentModel.Container components = null;

		public AboutForm()
		{
			//
			// Erforderlich für die Windows Form-Designerunterstützung
			//
			InitializeComponent();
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

		#region Vom Windows Form-Designer generierter Code
		/// <summary>
		/// Erforderliche Methode für die Designerunterstützung.
		/// Der Inhalt der Methode darf nicht mit dem Code-Editor geändert werden.
		/// </summary>
		private void InitializeComponent()
		{
			this.button1 = new System.Windows.Forms.Button();
			this.label1 = new System.Windows.Forms.Label();
			this.linkLabel1 = new System.Windows.Forms.LinkLabel();
			this.SuspendLayout();
			// 
			// button1
			// 
			this.button1.Location = new System.Drawing.Point(216, 72);
			this.button1.Name = "button1";
			this.button1.TabIndex = 0;
			this.button1.Text = "Ok";
			this.button1.Click += new System.EventHandler(this.button1_Click);
			// 
			// label1
			// 
			this.label1.Dock = System.Windows.Forms.DockStyle.Top;
			this.label1.Location = new System.Drawing.Point(0, 0);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(304, 32);
			this.label1.TabIndex = 1;
			this.label1.Text = "A 2-Phase Commit Puzzle\n(c) 2003 dalrabex AG";
			this.label1.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
			// 
			// linkLabel1
			// 
			this.linkLabel1.Dock = System.Windows.Forms.DockStyle.Top;
			this.linkLabel1.Location = new System.Drawing.Point(0, 32);
			this.linkLabel1.Name = "linkLabel1";
			this.linkLabel1.Size = new System.Drawing.Size(304, 23);
			this.linkLabel1.TabIndex = 2;
			this.linkLabel1.TabStop = true;
			this.linkLabel1.Text = "http://www.dalrabex.example";
			this.linkLabel1.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
			this.linkLabel1.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.linkLabel1_LinkClicked);
			// 
			// AboutForm
			// 
			this.AcceptButton = this.button1;
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(304, 102);
			this.Controls.Add(this.linkLabel1);
			this.Controls.Add(this.label1);
			this.Controls.Add(this.button1);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.Name = "AboutForm";
			this.Text = "About...";
			this.ResumeLayout(false);

		}
		#endregion

		private void linkLabel1_LinkClicked(object sender, System.Windows.Forms.LinkLabelLinkClickedEventArgs e)
		{
			// Opens the link text with the shell's default handler for it.
			System.Diagnostics.Process.Start(this.linkLabel1.Text);
		}

		private void button1_Click(object sender, System.EventArgs e)
		{
			this.Close();
		}
	}

	/// <summary>
	/// Cell coordinates as a value type. Two places are equal when both X and Y match, which is how
	/// tiles are compared with their original cells.
	/// </summary>
	public struct Place
	{
		private int _x;
		private int _y;
		public Place(int x, int y)
		{
			this._x = x;
			this._y = y;
		}

		public int X
		{		
			get
			{
				return _x;
			}
			set
			{
				_x = value;
			}
		}

		public int Y
		{		
			get
			{
				return _y;
			}
			set
			{
				_y = value;
			}
		}

		public static Place Create(int x, int y)
		{
			return new Place(x,y);
		}

		public override bool Equals(object obj)
		{
			Place pt = (Place) obj;
			return ((_x == pt.X) && (_y == pt.Y));
		}
		
		public static bool operator ==( Place a, Place b )
		{
			return ( ( a.Equals(b) ) );
		}
		
		public static bool operator !=( Place a, Place b )
		{
			return ( !a.Equals( b ) );
		}


		public override int GetHashCode()
		{
			return base.GetHashCode ();
		}
	}

	/// <summary>
	/// A piece of the picture with its current cell and the cell it was cut from; the two match for
	/// every tile on a solved board.
	/// </summary>
	class Tile
	{
		private Image _img;
		private Place _place;
		private Place _originalPlace;

		public Tile(Image img, Place place)
		{
			_img = img;
			_originalPlace = _place = place;
		}

		public Place Place
		{		
			get
			{
				return _place;
			}
			set
			{
				_place = value;
			}
		}

		public Place OriginalPlace
		{		
			get
			{
				return _originalPlace;
			}
			set
			{
				_originalPlace = value;
			}
		}

		public Image Image
		{		
			get
			{
				return _img;
			}
		}
	}

	/// <summary>
	/// Records one move: the tile and the step from the cell it left to the hole it entered.
	/// Example: a tile moving from (1,2) into the hole at (2,2) is logged with delta (1,0).
	/// </summary>
	class TileVector
	{
		private int _dx;
		private int _dy;
		private Tile _t;

		public TileVector(Tile t, int dx, int dy)
		{
			_t = t;
			_dx = dx;
			_dy = dy;
		}

		public Tile Tile
		{		
			get
			{
				return _t;
			}
		}


		public int DeltaX
		{		
			get
			{
				return _dx;
			}
		}


		public int DeltaY
		{		
			get
			{
				return _dy;
			}
		}
	}

	public class Grid
	{
		/// <summary>
		/// Indexed [x,y]. A null entry marks the hole, and _emptyPlace is kept pointing at that
		/// cell.
		/// </summary>
		internal Tile[,] _grid;
		internal int _horizontalTiles;
		internal int _verticalTiles;
		private TileWorker _tileWorker;
		private GridWorker _gridWorker;
		private Place _emptyPlace;

		public event EventHandler GridChanged;

		/// <summary>
		/// Cuts the picture into one tile a cell, each at its original place; the bottom-right
		/// cell stays empty as the hole, so a new board is solved.
		/// </summary>
		public Grid(Image img, int horizontalTiles, int verticalTiles)
		{
			this._horizontalTiles = horizontalTiles;
			this._verticalTiles = verticalTiles;
			this._grid = new Tile[horizontalTiles, verticalTiles];
			// Integer division drops the remainder. A 403-pixel-wide picture in 4 columns gives
			// 100-pixel tiles, and the last 3 pixels are not used.
			int width = img.Width / horizontalTiles;
			int height = img.Height / verticalTiles;

			for (int x=0;x<horizontalTiles;x++)
			{
				for (int y=0;y<verticalTiles;y++)
				{
					Bitmap part = new Bitmap(width, height);
					using (Graphics g = Graphics.FromImage(part))
					{
						g.DrawImage(img, new Rectangle(0, 0, width, height), x*width, y*height, width, height, GraphicsUnit.Pixel);
					}
					this._grid[x,y] = new Tile(part, new Place(x,y));
				}
			}
			// The tile just cut for the bottom-right cell is dropped to make the hole.
			this._emptyPlace = new Place(horizontalTiles-1, verticalTiles-1);
			this._grid[this._emptyPlace.X, this._emptyPlace.Y] = null;
		}

		public void Shuffle(int iterations)
		{
			Random r = new Random();

			for (int i=0;i<iterations;i++)
			{
				// Each offset is -1, 0 or 1, so the picked cell is the hole itself or one of its
				// up to eight neighbours. A pick off the board is retried through i--. Picking the
				// hole itself still counts as an iteration, but MoveTile returns false because
				// that cell is null.
				int offsetX = r.Next(3)-1;
				int offsetY = r.Next(3)-1;

				if (((_emptyPlace.X+offsetX >= 0) && (_emptyPlace.X+offsetX < _horizontalTiles)) &&
					((_emptyPlace.Y+offsetY >= 0) && (_emptyPlace.Y+offsetY < _verticalTiles)))
				    MoveTile(new Place(_emptyPlace.X + offsetX, _emptyPlace.Y + offsetY));
				else
					i--;
			}
		}
				
		public bool CanMoveTile(Place pt)
		{
			return InternalMoveTile(pt,false);
		}

		public bool MoveTile(Place pt)
		{
			return InternalMoveTile(pt,true);
		}

		/// <summary>
		/// Undoes one logged move: the tile steps back by the vector into the hole, and the cell
		/// it leaves becomes the hole. The step is not logged again.
		/// </summary>
		internal void MoveTileByVector(TileVector tv)
		{
			// Expects the tile to still sit in the hole it moved into, which holds because the log
			// is undone newest first. Example: a tile at (2,2) with delta (1,0) goes back to
			// (1,2).
			Place from = tv.Tile.Place;
			Place to = new Place(from.X - tv.DeltaX, from.Y - tv.DeltaY);
			this._grid[to.X, to.Y] = tv.Tile;
			tv.Tile.Place = to;
			this._grid[from.X, from.Y] = null;
			this._emptyPlace = from;
			if (GridChanged != null)
				this.GridChanged(this, new EventArgs());
		}

		public void Paint(Graphics g, Rectangle r)
		{
			// Cell size uses integer division of the target rectangle. For example, 400 by 300
			// over 4 by 3 cells gives 100 by 100 pixels, and each tile image is scaled into its
			// cell.
			for (int x=0;x<_horizontalTiles;x++)
			{
				for (int y=0;y<_verticalTiles;y++)
				{
					if (_grid[x,y] != null)
						g.DrawImage(_grid[x,y].Image, 
							        new Rectangle(r.X+x*(r.Width/_horizontalTiles),
							                      r.Y+y*(r.Height/_verticalTiles),
							                      r.Width/_horizontalTiles,
							                      r.Height/_verticalTiles),
							        0,
							        0,
							        _grid[x,y].Image.Width,
							        _grid[x,y].Image.Height,
							        GraphicsUnit.Pixel);
					else
						g.FillRectangle(Brushes.Orange,
										r.X+x*(r.Width/_horizontalTiles),
										r.Y+y*(r.Height/_verticalTiles),
										r.Width/_horizontalTiles,
										r.Height/_verticalTiles);
					// Every cell gets a black outline, the hole included.
					g.DrawRectangle(Pens.Black,
									r.X+x*(r.Width/_horizontalTiles),
									r.Y+y*(r.Height/_verticalTiles),
									r.Width/_horizontalTiles,
									r.Height/_verticalTiles);
				}
			}
		}

		/// <summary>
		/// Checks a move of the tile at pt into an adjacent hole, and carries it out when perform
		/// is true. Diagonal neighbours count as adjacent. Returns false for a cell off the board,
		/// for the hole itself, or for a tile with no neighbouring hole.
		/// </summary>
		public bool InternalMoveTile(Place pt, bool perform)
		{
			if ((pt.X < 0) || (pt.Y < 0) ||
				(pt.X >= _horizontalTiles) || 
				(pt.Y >= _verticalTiles) || 
				(_grid[pt.X,pt.Y] == null))
					return false;

			// The neighbour range is clamped to the board, so edge and corner cells scan fewer
			// than eight cells.
			for (int xTrav= System.Math.Max(pt.X-1,0); xTrav <= System.Math.Min(pt.X+1,_horizontalTiles-1); xTrav++)
			{
				for (int yTrav= System.Math.Max(pt.Y-1,0); yTrav <= System.Math.Min(pt.Y+1,_verticalTiles-1); yTrav++)
				{
					if ((xTrav == pt.X) && (yTrav == pt.Y))
					   continue;
					if (_grid[xTrav,yTrav] == null)
					{
						if (perform)
						{
							// The move is logged before it happens, so the vector is measured from
							// the tile's current cell. With no tile worker attached, as during the
							// first shuffle, nothing is logged.
							if (_tileWorker != null)
								_tileWorker.RememberTileVector(new TileVector(_grid[pt.X,pt.Y], xTrav-pt.X, yTrav-pt.Y));
							_grid[xTrav, yTrav] = _grid[pt.X,pt.Y];
							_grid[xTrav, yTrav].Place = new Place(xTrav,yTrav);
							_grid[pt.X, pt.Y] = null;
							// The cell the tile left becomes the hole.
							_emptyPlace = pt;
							if (GridChanged != null)
								this.GridChanged(this, new EventArgs());
						}				
						return true;
					}
				}
			}
			return false;
		}

		/// <summary>
		/// Set by the TileWorker constructor. Each new worker replaces the previous one, so moves
		/// are logged only to the latest round's worker.
		/// </summary>
		internal TileWorker TileWorker
		{		
			get
			{
				return _tileWorker;
			}
			set
			{
				_tileWorker = value;
			}
		}

		internal GridWorker GridWorker
		{		
			get
			{
				return _gridWorker;
			}
			set
			{
				_gridWorker = value;
			}
		}

		/// <summary>
		/// The returned worker links itself to this grid and, through the Worker base constructor,
		/// joins any WorkSet in the call context.
		/// </summary>
		public IWorker CreateTileWorker()
		{
			return new TileWorker(this);
		}

		public IWorker CreateGridWorker()
		{
			return new GridWorker(this);
		}
	}

	/// <summary>
	/// Keeps no log and changes nothing; it only votes on whether the board is solved.
	/// </summary>
	class GridWorker : IWorker
	{
		private Grid _grid;

		public GridWorker(Grid grid)
		{
			_grid = grid;
			_grid.GridWorker = this;
		}

		public bool Prepare(bool currentVote)
		{
			// Returns NO at once when an earlier vote was NO.
			if (!currentVote)       // once a worker votes NO, I will too
				return false;

			for (int x=0;x<_grid._horizontalTiles;x++)
			{
				for (int y=0;y<_grid._verticalTiles;y++)
				{
					Tile tile = _grid._grid[x,y];
					// The hole is skipped. Example: a tile at (0,1) whose original place is (1,0)
					// makes the vote NO.
					if (tile != null)
						if (tile.Place != tile.OriginalPlace)
							return false;	// I am expected to vote NO
				}
			}
			return true; // I am expected to vote YES
		}

		/// <summary>
		/// Has no changes of its own to keep; the board stays as the player left it.
		/// </summary>
		public void Commit()
		{
			// nothing to do
		}

		/// <summary>
		/// Has no changes of its own to undo; the tile worker restores the board.
		/// </summary>
		public void Abort()
		{
			// nothing to do
		}

	}
}
