/*
 * Drives the puzzle board and the transaction work set the way a game is played, checking moves
 * and outcomes. Board exposes the control's protected mouse handlers so a test can click and hover
 * by pixel position. StartGame registers the board's tile and grid workers, a three-minute timeout
 * worker and a recording Voter in that order, so the Voter is asked last and sees the outcome of
 * the earlier votes. The tests then move tiles directly or through clicks, call EndWork, and check
 * the Voter's calls and the grid left behind.
 */
using System;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

using dalrabex.Transactions;

namespace dalrabex.TxPuzzle.Tests
{
	/// <summary>
	/// Lets a test click and hover on the board.
	/// </summary>
	class Board : TxPuzzleControl
	{
		/// <summary>
		/// Sends a single left-button press straight to OnMouseDown, as the control would get from
		/// a real click at (x, y).
		/// </summary>
		public void ClickAt(int x, int y)
		{
			this.OnMouseDown(new MouseEventArgs(MouseButtons.Left, 1, x, y, 0));
		}

		/// <summary>
		/// Moves with no button held, so only the hover handling and the cursor it sets are
		/// exercised.
		/// </summary>
		public void HoverAt(int x, int y)
		{
			this.OnMouseMove(new MouseEventArgs(MouseButtons.None, 0, x, y, 0));
		}
	}

	/// <summary>
	/// Games joined as MainForm.Start joins them; a Voter stands in for the outcome message.
	/// </summary>
	public class GameTests
	{
		/// <summary>
		/// The timeout worker is started before the Voter is registered; a start time more than
		/// three minutes back makes the game already late.
		/// </summary>
		static WorkSet StartGame(Grid grid, DateTime startTime, Voter outcome)
		{
			WorkSet workSet = new WorkSet();
			workSet.Register(grid.CreateTileWorker());
			workSet.Register(grid.CreateGridWorker());
			TimeoutWorker tow = new TimeoutWorker();
			workSet.Register(tow);
			tow.Start(startTime, TimeSpan.FromMinutes(3));
			workSet.Register(outcome);
			return workSet;
		}

		/// <summary>
		/// Scans for the single empty cell and throws if the grid has none.
		/// </summary>
		static Place Hole(Grid grid)
		{
			for (int x=0;x<grid._horizontalTiles;x++)
				for (int y=0;y<grid._verticalTiles;y++)
					if (grid._grid[x,y] == null)
						return new Place(x,y);
			throw new InvalidOperationException();
		}

		[Fact]
		public void ClickMovesOnlyTileBesideHole()
		{
			Board board = new Board();
			// The tile at (2,1) before any click; the first click moves it into the hole.
			Tile diagonal = board.Grid._grid[2,1];

			board.ClickAt(250, 150);	// cell (2,1), diagonal to the hole at (3,2)
			board.ClickAt(50, 50);	// cell (0,0), not beside the new hole at (2,1)
			board.HoverAt(150, 150);
			// (1,1) is beside the hole now at (2,1), so hovering shows a hand; (0,0) is not, so it
			// shows No.
			Assert.Equal(Cursors.Hand, board.Cursor);
			board.HoverAt(50, 50);
			Assert.Equal(Cursors.No, board.Cursor);
			board.Enabled = false;
			// Clicking (1,1) while disabled must leave it filled, as the last assertion checks.
			board.ClickAt(150, 150);

			Assert.Same(diagonal, board.Grid._grid[3,2]);
			Assert.Equal(new Place(3,2), diagonal.Place);
			Assert.Null(board.Grid._grid[2,1]);
			Assert.NotNull(board.Grid._grid[0,0]);
			Assert.NotNull(board.Grid._grid[1,1]);
		}

		[Fact]
		public void UnsolvedGamesAbortBackToShuffledBoard()
		{
			Board board = new Board();
			Grid grid = board.Grid;
			// Two games in a row, as Restart plays them: the second shuffle runs while the first
			// game's finished tile worker is still attached.
			for (int game=0;game<2;game++)
			{
				board.Shuffle(100);
				// Snapshot of the tile references to compare against after the abort.
				Tile[,] shuffled = (Tile[,]) grid._grid.Clone();
				Voter outcome = new Voter();
				WorkSet workSet = StartGame(grid, DateTime.Now, outcome);
				Place hole = Hole(grid);
				// Moves the hole's left neighbour, or the right one when the hole is in column 0,
				// so the move is always legal.
				Assert.True(grid.MoveTile(new Place((hole.X == 0) ? 1 : hole.X-1, hole.Y)));
				hole = Hole(grid);
				Assert.True(grid.MoveTile(new Place(hole.X, (hole.Y == 0) ? 1 : hole.Y-1)));

				workSet.EndWork();

				// Only "abort" with no "prepare" means an earlier worker voted no, so the Voter
				// was never asked.
				Assert.Equal(new[] { "abort" }, outcome.Calls);
				Assert.Equal(shuffled, grid._grid);
				// Each tile's own Place must agree with the cell it was restored to.
				foreach (Tile tile in grid._grid)
					if (tile != null)
						Assert.Same(tile, grid._grid[tile.Place.X, tile.Place.Y]);
			}
		}

		[Theory]
		[InlineData(0, new[] { "prepare", "commit" })]
		[InlineData(4, new[] { "abort" })]
		public void SolvedBoardCommitsWithinTimeOnly(int minutesAgo, string[] expected)
		{
			Grid grid = new Board().Grid;
			Voter outcome = new Voter();
			WorkSet workSet = StartGame(grid, DateTime.Now.AddMinutes(-minutesAgo), outcome);
			// From the fresh board's hole at (3,2), these two moves put the tile back, leaving the
			// board solved.
			grid.MoveTile(new Place(2,2));
			grid.MoveTile(new Place(3,2));

			workSet.EndWork();

			// Zero minutes ago is within the three-minute limit and commits; four minutes ago is
			// past it, so the Voter only sees abort.
			Assert.Equal(expected, outcome.Calls);
		}

		[Fact]
		public void MainFormStartsGameCountsDownAndExits()
		{
			using (MainForm form = new MainForm())
			{
				form.Show();
				Control board = form.Controls["txPuzzleControl1"];
				Control restart = form.Controls["restartButton"];
				Assert.Equal("A 2-Phase Commit Puzzle", form.Text);
				Assert.False(board.Enabled || restart.Enabled || form.Controls["finishButton"].Enabled);

				form.Menu.MenuItems[0].MenuItems[0].PerformClick();	// File > Start
				Assert.True(board.Enabled && restart.Enabled);
				Assert.NotNull(((TxPuzzleControl) board).Grid.TileWorker);

				// Reflection reaches the private start time and tick handler so the countdown can
				// be checked without waiting.
				FieldInfo startTime = typeof(MainForm).GetField("_startTime", BindingFlags.NonPublic | BindingFlags.Instance);
				MethodInfo tick = typeof(MainForm).GetMethod("timer_Tick", BindingFlags.NonPublic | BindingFlags.Instance);
				Control timeLeft = form.Controls["timeOutText"];
				// 54.5 seconds elapsed leaves 125.5 of 180 seconds, shown as 02:05.
				startTime.SetValue(form, DateTime.Now.AddSeconds(-54.5));
				tick.Invoke(form, new object[] { null, EventArgs.Empty });
				Assert.Equal("02:05", timeLeft.Text);
				// 240.5 seconds elapsed is 60.5 past the limit, shown as -01:00 in red.
				startTime.SetValue(form, DateTime.Now.AddSeconds(-240.5));
				tick.Invoke(form, new object[] { null, EventArgs.Empty });
				Assert.Equal("-01:00", timeLeft.Text);
				Assert.Equal(System.Drawing.Color.Red, timeLeft.ForeColor);

				form.Menu.MenuItems[0].MenuItems[2].PerformClick();	// File > Exit
				// Exit closes and disposes the form.
				Assert.True(form.IsDisposed);
			}
		}
	}
}
