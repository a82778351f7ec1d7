using System;
using ReaderUtils;

// Usage: server port database user password ok|fail message minutes
AgentStatus agent = new AgentStatus(args[0], int.Parse(args[1]), args[2], args[3], args[4]);
// Any sixth argument other than "ok" reports a failed run.
bool result = agent.HeartBeat(args[5] == "ok", args[6], int.Parse(args[7]));
Console.WriteLine("HeartBeat returned {0}; errMsg: {1}", result, agent.errMsg);
