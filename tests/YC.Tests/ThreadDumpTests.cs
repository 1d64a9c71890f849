using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Microsoft.Diagnostics.Runtime;
using Moq;
using Xunit;

/// <summary>
/// The thread-dump rules, through ThreadDumpCollector.BuildThreadDumpList over ClrMD doubles: a
/// live target cannot be read on an Arm machine.
/// </summary>
public class ThreadDumpTests
{
    private static Mock<ClrThread> Thread(uint osId, int managedId, bool alive, params string[] frames)
    {
        var thread = new Mock<ClrThread>();
        thread.Setup(t => t.OSThreadId).Returns(osId);
        thread.Setup(t => t.ManagedThreadId).Returns(managedId);
        thread.Setup(t => t.IsAlive).Returns(alive);
        thread.Setup(t => t.BlockingObjects).Returns(new List<BlockingObject>());
        thread.Setup(t => t.StackTrace).Returns(frames.Select(f =>
        {
            var frame = new Mock<ClrStackFrame>();
            frame.Setup(x => x.DisplayString).Returns(f);
            frame.Setup(x => x.Method).Returns((ClrMethod)null);
            return frame.Object;
        }).ToList());
        return thread;
    }

    [Fact]
    public void MonitorWaiterAndHolderAreLinked()
    {
        var holder = Thread(0x10, 1, true, "Demo.Holder.Run()");
        var waiter = Thread(0x20, 2, true, "Demo.Waiter.Run()");
        var dead = Thread(0x30, 3, false);

        // BlockingObject has an internal abstract setter, so ClrMD's own monitor record is used.
        var block = (BlockingObject)Activator.CreateInstance(
            typeof(BlockingObject).Assembly.GetType("Microsoft.Diagnostics.Runtime.Desktop.DesktopBlockingObject"),
            0x1000UL, true, 1, BlockingReason.Monitor, new[] { holder.Object });
        waiter.Setup(t => t.BlockingObjects).Returns(new List<BlockingObject> { block });
        // ClrMD lists the lock among its holder's blocking objects too.
        holder.Setup(t => t.BlockingObjects).Returns(new List<BlockingObject> { block });

        var lockType = new Mock<ClrType>();
        lockType.Setup(t => t.Name).Returns("Demo.LockType");
        var heap = new Mock<ClrHeap>();
        heap.Setup(h => h.GetObjectType(0x1000UL)).Returns(lockType.Object);
        var runtime = new Mock<ClrRuntime>();
        runtime.Setup(r => r.Heap).Returns(heap.Object);
        runtime.Setup(r => r.Threads).Returns(new List<ClrThread> { holder.Object, waiter.Object, dead.Object });

        // A PID that does not exist leaves the OS thread map empty.
        var build = typeof(ThreadDumpCollector).GetMethod("BuildThreadDumpList", BindingFlags.NonPublic | BindingFlags.Static);
        var list = (List<ThreadDumpInfo>)build.Invoke(null, new object[] { runtime.Object, int.MaxValue, DateTime.UtcNow });

        var h = list.Single(t => t.ThreadName == "Thread-1");
        var w = list.Single(t => t.ThreadName == "Thread-2");
        var d = list.Single(t => t.ThreadName == "Thread-3");

        Assert.False(h.IsBlocked);
        Assert.True(w.IsBlocked);
        Assert.Equal("0x1000", w.WaitingOnLock);
        Assert.Equal("Demo.LockType", w.WaitingOnObjectType);
        Assert.Equal(new[] { "Thread-2" }, h.ThreadsBlockedByThis);
        Assert.Equal(new[] { "0x1000" }, h.HoldingLocks);
        Assert.Equal(new[]
        {
            "\"Thread-2\" Thread.State: BLOCKED (on object monitor)",
            "    at Demo.Waiter.Run()",
            "    - waiting to lock <0x1000> (a Demo.LockType)"
        }, w.StackTrace);
        Assert.Equal("\"Thread-1\" Thread.State: RUNNING", h.StackTrace[0]);
        Assert.Equal("    [Dead Thread]", d.StackTrace[1]);
        Assert.Null(w.OsBasePriority);
    }

    [Fact]
    public void CallerFrameResolvesToItsCallNotTheNextStatement()
    {
        // The call ends the statement at IL 4; its return address 0x2000 begins the one at IL 12.
        var method = new Mock<ClrMethod>();
        method.Setup(m => m.GetILOffset(It.Is<ulong>(a => a < 0x2000))).Returns(4);
        method.Setup(m => m.GetILOffset(It.Is<ulong>(a => a >= 0x2000))).Returns(12);
        var thread = new Mock<ClrThread>();
        var frames = new[] { new Mock<ClrStackFrame>(), new Mock<ClrStackFrame>() };
        foreach (var frame in frames)
        {
            frame.Setup(f => f.Method).Returns(method.Object);
            frame.Setup(f => f.InstructionPointer).Returns(0x2000UL);
            frame.Setup(f => f.Thread).Returns(thread.Object);
        }
        thread.Setup(t => t.StackTrace).Returns(frames.Select(f => f.Object).ToList());

        var resolve = typeof(StackFrameLineFormatter).GetMethod("TryResolveIlOffset", BindingFlags.NonPublic | BindingFlags.Static);
        // The top frame's IP is the next instruction to run; below it, the IP is a return address.
        Assert.Equal(12, resolve.Invoke(null, new object[] { frames[0].Object }));
        Assert.Equal(4, resolve.Invoke(null, new object[] { frames[1].Object }));
    }
}
