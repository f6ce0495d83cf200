/*
 * Declares the prepare, commit and abort steps each transaction participant implements.
 */
namespace dalrabex.Transactions
{
	public interface IWorker
	{
		bool Prepare(bool currentVote);
		void Commit();
		void Abort();
	}
}
