/*
 * Tests the Provisioner base class through a subclass that exposes its protected members and makes
 * StartProvisioningTask a finished task, so no request reaches the base URL. Cases cover the retry
 * schedule built from text, the start and completion state, and blob files read and written under
 * a fresh temporary directory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Xunit;

public class ProvisionerTests
{
    class TestProvisioner : Provisioner.Provisioner
    {
        public TestProvisioner(string dir) : base("http://127.0.0.1:1/", dir) { }

        protected override Task StartProvisioningTask(bool sync = false) { return Task.FromResult(0); }

        // "RAND 100 200 2; FREEZE" builds a schedule; the result hands out its delays.
        public static Func<int> Delays(string spec)
        {
            var items = new List<ProvisioningRetryItem>();
            foreach (var item in spec.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var f = item.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                // Fields past the end default to 0, so "FREEZE" and "WRAP" need no numbers; f[0]
                // names the DelayChangeType.
                Func<int, uint> arg = i => i < f.Length ? uint.Parse(f[i]) : 0;
                items.Add(new ProvisioningRetryItem((DelayChangeType)Enum.Parse(typeof(DelayChangeType), f[0]), arg(1), arg(2), arg(3)));
            }
            // Each call of the returned delegate advances the same schedule.
            return new ProvisioningRetry(items).GetDelay;
        }

        public string Start(bool sync) { return ProvisioningStart(sync).ToString(); }

        public void Complete(string status, bool success, bool sync)
        {
            ProvisioningComplete((ProvisioningStartStatus)Enum.Parse(typeof(ProvisioningStartStatus), status), success, sync);
        }

        public void Write(Dictionary<string, int> blob, string name) { WriteProvisionBlob(blob, name); }

        public Dictionary<string, int> Load(string name) { return LoadProvisionBlob<Dictionary<string, int>>(name); }
    }

    static string NewDir()
    {
        // The trailing separator matters: the test builds file paths by plain concatenation with
        // this directory.
        return Path.Combine(Path.GetTempPath(), "prov-" + Guid.NewGuid().ToString("N")) + Path.DirectorySeparatorChar;
    }

    [Fact]
    public void RandItemsRunTheirCountThenSumUpGrowsUntilTheCapAndFreezeRepeats()
    {
        var delay = TestProvisioner.Delays("RAND 100 200 2; SUMUP 1000 3500; FREEZE");
        // RAND gives two delays in [100, 200); SUMUP then adds 1000 to the last one three times,
        // stopping before a step of 4000 would pass 3500, and FREEZE repeats the last delay.
        int first = delay(), second = delay();
        Assert.InRange(first, 100, 199);
        Assert.InRange(second, 100, 199);
        Assert.Equal(new[] { second + 1000, second + 2000, second + 3000, second + 3000 }, new[] { delay(), delay(), delay(), delay() });
    }

    [Fact]
    public void ConstAndMultUpThenWrapRestartsAndAnEndedScheduleGivesMinusOne()
    {
        var delay = TestProvisioner.Delays("CONST 10 1; MULTUP 3 100; WRAP");
        // CONST gives 10 once, MULTUP triples it to 30 and 90 until 270 would pass 100, and WRAP
        // restarts from the top; a schedule that simply runs out gives -1.
        Assert.Equal(new[] { 10, 30, 90, 10, 30 }, new[] { delay(), delay(), delay(), delay(), delay() });

        var ending = TestProvisioner.Delays("CONST 10 1");
        Assert.Equal(10, ending());
        Assert.Equal(-1, ending());
    }

    [Fact]
    public void MisconfiguredSchedulesGiveMinusTwo()
    {
        // -2 marks a schedule that cannot work: empty, RAND with no room between bounds, MULTUP,
        // FREEZE or WRAP with no delay before them, or SUMUP by 0 once it is reached.
        Assert.Equal(-2, TestProvisioner.Delays("")());
        Assert.Equal(-2, TestProvisioner.Delays("RAND 200 200 1")());
        Assert.Equal(-2, TestProvisioner.Delays("MULTUP 2 100")());
        Assert.Equal(-2, TestProvisioner.Delays("FREEZE")());
        Assert.Equal(-2, TestProvisioner.Delays("WRAP")());
        var sumUpByZero = TestProvisioner.Delays("CONST 5 1; SUMUP 0 100");
        Assert.Equal(5, sumUpByZero());
        Assert.Equal(-2, sumUpByZero());
    }

    [Fact]
    public void OnlyOneOnDemandStartAndCompletionSetsTheState()
    {
        var p = new TestProvisioner(NewDir());
        // A synchronous start succeeds once; while it runs another synchronous start gets Abort
        // and an asynchronous one Failed, and only a completion with Success status ends the run,
        // marked complete only if success is true.
        Assert.Equal("Success", p.Start(true));
        Assert.True(p.IsProvisioningRunning());
        Assert.Equal("Abort", p.Start(true));
        Assert.Equal("Failed", p.Start(false));
        p.Complete("Abort", true, true);
        Assert.True(p.IsProvisioningRunning());
        p.Complete("Success", false, true);
        Assert.False(p.IsProvisioningRunning());
        Assert.False(p.IsProvisioningComplete());

        Assert.Equal("Success", p.Start(false));
        Assert.Equal("Abort", p.Start(false));
        Assert.Equal("Abort", p.Start(true));
        p.Complete("Success", true, false);
        Assert.True(p.IsProvisioningComplete());
    }

    [Fact]
    public void ProvisionBlobsRoundTripAndMissingOrBadFilesLoadAsNull()
    {
        string dir = NewDir();
        var p = new TestProvisioner(dir);
        // A round trip keeps the data; a missing file or malformed JSON loads as null rather than
        // throwing.
        p.Write(new Dictionary<string, int> { { "a", 1 } }, "blob.json");
        Assert.Equal(1, p.Load("blob.json")["a"]);
        Assert.Null(p.Load("missing.json"));
        File.WriteAllText(dir + "bad.json", "{not json");
        Assert.Null(p.Load("bad.json"));
        Directory.Delete(dir, true);
    }
}
