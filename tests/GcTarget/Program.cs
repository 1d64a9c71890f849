using System;
using System.Collections.Generic;
using System.Threading;

// Allocates in a loop so the runtime keeps collecting, until the process is killed.
var kept = new List<byte[]>();
Console.WriteLine("ready");
while (true)
{
    kept.Add(new byte[64 * 1024]);
    if (kept.Count > 200)
        kept.Clear();
    Thread.Sleep(1);
}
