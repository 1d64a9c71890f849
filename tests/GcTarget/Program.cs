using System;
using System.Threading;

// Allocates in a loop so the runtime keeps collecting, until the process is killed. Each array
// lives for the next thousand, long enough to reach gen2, so background collections run too.
var kept = new byte[1000][];
Console.WriteLine("ready");
for (long i = 0; ; i++)
{
    kept[i % kept.Length] = new byte[64 * 1024];
    Thread.Sleep(1);
}
