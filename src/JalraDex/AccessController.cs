using System;

namespace JalraDex {
    // Serialiseert status, opstarten, toegang en afsluiten.
    internal sealed class AccessController : IDisposable {
        private readonly IChoiceStore store;
        private readonly IManagedAgent agent;
        private readonly string owner;
        private readonly object gate=new object();

        internal AccessController(IChoiceStore choice, IManagedAgent process,
                                  string ownerSid) {
            store=choice; agent=process; owner=ownerSid;
        }

        /// <summary>
        /// The agent is restarted only if the stored choice is on. If the start fails, the choice
        /// is turned off before rethrowing, so the next boot does not retry a broken start.
        /// </summary>
        internal void ResumeAfterBoot() { lock (gate) {
            if (!store.Enabled) return;
            try { agent.Start(); }
            catch { try { store.Enabled=false; } finally { agent.Stop(); } throw; }
        } }

        internal string Command(string command, string callerSid) {
            lock (gate) {
                if (command=="STATUS") return Status();
                // STATUS is open to any caller. Every other command needs the owner's SID or
                // LocalSystem (S-1-5-18).
                if (callerSid!=owner && callerSid!="S-1-5-18") return "DENIED";
                if (command=="ENABLE") {
                    // The choice is stored as on only after Start succeeds, also when the agent
                    // still runs with the choice off. On failure it is set off, and Stop still runs
                    // even if that write throws.
                    if (!agent.Alive || !store.Enabled) { try { agent.Start(); store.Enabled=true; } catch { try { store.Enabled=false; } finally { agent.Stop(); } throw; } }
                    return Status();
                }
                // The choice is cleared before stopping, and the finally still stops the agent
                // when the write fails.
                if (command=="DISABLE") { try { store.Enabled=false; } finally { agent.Stop(); } return Status(); }
                return "INVALID";
            }
        }

        /// <summary>
        /// A dead agent whose choice is still on is turned fully off, not restarted.
        /// </summary>
        internal void CheckHealth() { lock (gate) {
            if (store.Enabled && !agent.Alive) { try { store.Enabled=false; } finally { agent.Stop(); } }
        } }
        /// <summary>
        /// The reply is OK|ON or OFF|RUNNING or STOPPED|ownerSid. ManagedClient.ReadStatus expects
        /// exactly these four fields.
        /// </summary>
        private string Status() { return "OK|"+(store.Enabled?"ON":"OFF")+"|"+(agent.Alive?"RUNNING":"STOPPED")+"|"+owner; }
        public void Dispose() { lock (gate) agent.Dispose(); }
    }
}
