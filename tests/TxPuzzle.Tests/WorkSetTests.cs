/*
 * Checks the two-phase rules of WorkSet with workers that record every call. Voter is a plain
 * IWorker that votes as set or throws from Prepare; ItemWorker derives from Worker, logs items and
 * records how each item is prepared, committed or aborted. The tests show that logged items are
 * handled newest first, that a duplicate or null registration does nothing, and that a no vote or
 * exception stops further prepares and aborts every worker.
 */
using System;
using System.Collections.Generic;
using Xunit;

using dalrabex.Transactions;

namespace dalrabex.TxPuzzle.Tests
{
	/// <summary>
	/// Records what the work set asks of it; votes as told, or throws.
	/// </summary>
	public class Voter : IWorker
	{
		public bool Vote = true;
		public bool Throws = false;
		public List<string> Calls = new List<string>();

		public bool Prepare(bool currentVote)
		{
			this.Calls.Add("prepare");
			// A throw from Prepare is treated by the work set like a no vote.
			if (this.Throws)
				throw new InvalidOperationException();
			return this.Vote;
		}

		public void Commit()
		{
			this.Calls.Add("commit");
		}

		public void Abort()
		{
			this.Calls.Add("abort");
		}
	}

	/// <summary>
	/// Records the order in which its logged items are handled.
	/// </summary>
	class ItemWorker : Worker
	{
		public List<string> Calls = new List<string>();

		public void Log(object workItem)
		{
			// Logging alone joins the worker to the work set; it is never registered.
			this.LogWorkItem(workItem);
		}

		protected override bool PrepareWorkItem(bool vote, object workItem)
		{
			this.Calls.Add("prepare " + workItem);
			return true;
		}

		protected override void CommitWorkItem(object workItem)
		{
			this.Calls.Add("commit " + workItem);
		}

		protected override void AbortWorkItem(object workItem)
		{
			this.Calls.Add("abort " + workItem);
		}
	}

	public class WorkSetTests
	{
		[Fact]
		public void EndWorkCommitsAllWhenAllVoteYes()
		{
			WorkSet workSet = new WorkSet();
			ItemWorker joined = new ItemWorker();	// joins through the call context
			Voter voter = new Voter();
			workSet.Register(voter);
			// The second and the null registrations add nothing: the voter is asked once.
			workSet.Register(voter);
			workSet.Register(joined);
			workSet.Register(null);
			joined.Log("a");
			joined.Log("b");

			workSet.EndWork();

			Assert.Equal(new[] { "prepare", "commit" }, voter.Calls);
			// Items are prepared and committed newest first: b before a.
			Assert.Equal(new[] { "prepare b", "prepare a", "commit b", "commit a" }, joined.Calls);
		}

		[Theory]
		[InlineData(false)]
		[InlineData(true)]
		public void NoOrExceptionAbortsAllAndStopsAsking(bool throws)
		{
			WorkSet workSet = new WorkSet();
			Voter first = new Voter();
			Voter no = new Voter();
			no.Vote = false;
			no.Throws = throws;
			Voter last = new Voter();
			workSet.Register(first);
			workSet.Register(no);
			workSet.Register(last);

			workSet.EndWork();

			Assert.Equal(new[] { "prepare", "abort" }, first.Calls);
			Assert.Equal(new[] { "prepare", "abort" }, no.Calls);
			// The worker after the no vote is never asked to prepare but still aborts.
			Assert.Equal(new[] { "abort" }, last.Calls);
		}

		[Fact]
		public void CancelWorkAbortsAllOnceAndFinishedWorkerVotesNo()
		{
			WorkSet workSet = new WorkSet();
			ItemWorker worker = new ItemWorker();
			Voter voter = new Voter();
			workSet.Register(voter);
			worker.Log("a");
			worker.Log("b");

			workSet.CancelWork();
			workSet.EndWork();
			// EndWork and the second CancelWork after a cancel add no further calls.
			workSet.CancelWork();

			Assert.Equal(new[] { "abort" }, voter.Calls);
			Assert.Equal(new[] { "abort b", "abort a" }, worker.Calls);
			// Once its work is finished, the worker votes no if asked again.
			Assert.False(((IWorker) worker).Prepare(true));
		}
	}
}
