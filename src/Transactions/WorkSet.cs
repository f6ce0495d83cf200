using System;
using System.Collections;
using System.Runtime.CompilerServices;
using System.Runtime.Remoting.Messaging;

namespace dalrabex.Transactions
{
	/// <summary>
	/// Summary description for WorkSet.
	/// </summary>
	public class WorkSet
	{
		private ArrayList workers;
		private bool finished = false;

		public WorkSet()
		{
			this.workers = new ArrayList();
			this.finished = false;

			// register current work set in call context
			CallContext.SetData("WorkSet", this);
		}

		public void Register(IWorker worker)
		{
			if (finished)	// once finished, no more registering possible 
				return; 

			// Null workers and duplicates are ignored. Registration order is the order of voting
			// and of commit or abort.
			if ((worker != null) && (!workers.Contains(worker)))
				this.workers.Add(worker);
		}

		public void EndWork()
		{
			// guard against multiple calls
			if (!finished)
				Work(true);
		}

		public void CancelWork()
		{
			// guard against multiple calls
			if (!finished)
				Work(false);
		}

		private void Work(bool vote)
		{
			// After the first NO or exception, the && means later workers are not asked. Every
			// worker then gets the same decision; CancelWork starts with NO, so all abort.
			foreach (IWorker worker in workers)
			{
				// now work the work set
				try
				{
					// any YES is postponed to the worker
					vote = vote && worker.Prepare(vote);
				}
				catch
				{
					// I vote NO when any exception occurs
					vote = false;
				}
			}

			foreach (IWorker worker in workers)
			{
				try
				{
					if (vote)
						worker.Commit();		// worker take his changes permanently 
					else
						worker.Abort(); // worker should take back his / her changes
				}
				catch
				{
					// no emergency handling - let the client decide how
					// to deal with it...

					// we inform the caller with an exception; however we cannot
					// be sure that all workers completed their actions
					this.workers = null;	// to release memory
					this.finished = true;	
					throw;
				}
			}
			this.workers = null;	// to release memory
			this.finished = true;	// once finished, no more registering possible
		}

	}
}
