using System;
using System.Collections;

using dalrabex.Transactions;
using System.Windows.Forms;

namespace dalrabex.TxPuzzle
{
	/// <summary>
	/// Summary description for TileWorker.
	/// </summary>
	class TileWorker : Worker
	{
		private Grid _grid;

		public TileWorker(Grid grid) : base()
		{
			this._grid = grid;
			_grid.TileWorker = this;
		}

		#region Worker Members

		protected override void AbortWorkItem(object workItem)
		{
			// Undoes the logged step. Worker walks its log newest first, so the moves are undone
			// in reverse order.
			_grid.MoveTileByVector(workItem as TileVector);
		}

		protected override void CommitWorkItem(object workItem)
		{
			// Nothing need to be done
		}

		protected override bool PrepareWorkItem(bool vote, object workItem)
		{
			return true;	// well, we agree...
		}

		#endregion
		
		/// <summary>
		/// Ignored once the worker has finished, so moves made after the game ended are not
		/// recorded.
		/// </summary>
		internal void RememberTileVector(TileVector tv)
		{
			this.LogWorkItem(tv);
		}
	}

	/// <summary>
	/// Summary description for TimeoutWorker.
	/// </summary>
	public class TimeoutWorker : Worker
	{
		public TimeoutWorker() : base()
		{
		}

		/// <summary>
		/// The start time and limit become this worker's only logged item.
		/// </summary>
		public void Start(DateTime startTime, TimeSpan timeOut)
		{
			Timeout t = new Timeout();
			t.timeOut = timeOut;
			t.startTime = startTime;
			this.LogWorkItem(t);
		}

		#region Worker Members

		protected override void AbortWorkItem(object workItem)
		{
			// nothing to do
		}

		protected override void CommitWorkItem(object workItem)
		{
			// nothing more to do
		}

		protected override bool PrepareWorkItem(bool vote, object workItem)
		{
			Timeout t = (Timeout) workItem;
			// Votes YES only while strictly under the limit, measured when EndWork runs rather
			// than at the last move.
			return ((System.DateTime.Now - t.startTime) < t.timeOut);
		}

		#endregion
		private struct Timeout
		{
			public DateTime startTime;
			public TimeSpan timeOut;
		}
	}

	/// <summary>
	/// Only reports the outcome; it always votes YES, so it never decides it.
	/// </summary>
	public class OutcomeContingentMessage : IWorker
	{
		private Form _frm;

		public OutcomeContingentMessage(Form frm)
		{
			this._frm = frm;
		}
		#region IWorker Members

		public bool Prepare(bool currentVote)
		{
			return true;	// we want to be a part of this
		}

		public void Commit()
		{
			MessageBox.Show(this._frm,"Congratulations!", "Puzzle", MessageBoxButtons.OK, MessageBoxIcon.Information);
		}

		public void Abort()
		{
			MessageBox.Show(this._frm,"You failed!", "Puzzle", MessageBoxButtons.OK, MessageBoxIcon.Information);
		}

		#endregion
	}
}

namespace dalrabex.Transactions
{
	#region Abstract base classes

	public abstract class Worker : IWorker
	{
		private ArrayList log;
		private bool finished;

		protected abstract bool PrepareWorkItem(bool vote, object workItem);
		protected abstract void CommitWorkItem(object workItem);
		protected abstract void AbortWorkItem(object workItem);

		protected bool IsFinished
		{		
			get
			{
				return finished;
			}
		}

		public Worker()
		{
			this.log = new ArrayList();
			this.finished = false;

			// A Worker joins the work set most recently stored in the call context, if there is
			// one.
			WorkSet workSetInCallContext = System.Runtime.Remoting.Messaging.CallContext.GetData("WorkSet") as WorkSet;
			if (workSetInCallContext != null)
				workSetInCallContext.Register(this);
		}

		protected void LogWorkItem(object workItem)
		{
			// Null items and anything logged after Commit or Abort are dropped.
			if (!finished && workItem != null)
				this.log.Add(workItem);
		}

		#region IWorker Members

		bool IWorker.Prepare(bool vote)
		{
			// After Commit or Abort, a further Prepare always votes NO.
			if (finished)
				return false;	// oh, I see, you behave oddly...

			bool state = true;

			// any vote != true of a work item causes state to be false,
			// and any exception thrown in an individual work item prepare 
			// is treated as state = false...

			for (int i = this.log.Count-1; i >= 0; i--)
			{
				object workItem = this.log[i];
				try
				{
					state = state && this.PrepareWorkItem((state==false) ? false : vote, workItem);
				}
				catch
				{
					state = false;
				}
			}
			return state;
		}

		void IWorker.Commit()
		{
			if (finished)	// once finished, there's nothing more to do
				return;

			// Commit and Abort walk the log newest first. Whether or not an item throws, the
			// worker ends finished with its log released, so a second call does nothing; a failure
			// is rethrown to the work set.
			for (int i = this.log.Count-1; i >= 0; i--)
			{
				object workItem = this.log[i];
				try
				{
					this.CommitWorkItem(workItem);
				}
				catch
				{
					this.log = null;
					this.finished = true;
					throw;
				}
			}
			this.log = null;
			this.finished = true;
		}

		void IWorker.Abort()
		{
			if (finished)	// once finished, there's nothing more to do
				return;

			for (int i = this.log.Count-1; i >= 0; i--)
			{
				object workItem = this.log[i];
				try
				{
					this.AbortWorkItem(workItem);
				}
				catch
				{
					this.log = null;
					this.finished = true;
					throw;
				}
			}
			this.log = null;
			this.finished = true;
		}

		#endregion
	}

	#endregion
}
