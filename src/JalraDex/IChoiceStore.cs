/*
 * Contracts for an on/off choice and a startable, stoppable, disposable agent.
 */
namespace JalraDex {
	internal interface IChoiceStore {
		bool Enabled { get; set; }
	}
	internal interface IManagedAgent : System.IDisposable {
		bool Alive { get; }
		void Start ();
		void Stop ();
	}
}
