/*
 * Checks the norveRio utilities: wLogger file output, wPendingCounter counting and locking,
 * wParallel iteration, seeded wRandom sequences and wDomainSet retry order. Each logger test
 * writes into its own GUID-named temp directory, so runs never share files. Tests that could hang
 * wrap the blocking call in a Task and race it against Task.Delay with Task.WhenAny, turning a
 * deadlock into a failed assertion instead of a stuck run.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using norveRio;
using Xunit;

public class ToolsTests {
	[Fact]
	public void loggerWritesDailyFileAndDeletesAll() {
		// The trailing "/" matters because expected file paths are built by plain concatenation of
		// dir and file name.
		string dir = Path.Combine(Path.GetTempPath(), "log" + Guid.NewGuid().ToString("N")) + "/";
		var logger = new wLogger("app", dir);
		logger.log("first message");
		logger.log(new InvalidOperationException("broken"), "more");
		logger.flush();
		string file = Assert.Single(Directory.GetFiles(dir));
		// Without the third constructor argument, the file name is the prefix, a space, today's
		// date and ".log".
		Assert.Equal(dir + "app " + DateTime.Now.ToString("yyyy-MM-dd") + ".log", file);
		string text = File.ReadAllText(file);
		Assert.Contains("  first message\r\n", text);
		// An exception entry carries the exception's full type name and message, followed by the
		// extra text.
		Assert.Contains(" System.InvalidOperationException broken more\r\n", text);
		logger.deleteAll();
		Assert.Empty(Directory.GetFiles(dir));
	}

	[Fact]
	public void loggerAllInOneAndDisabled() {
		string dir = Path.Combine(Path.GetTempPath(), "log" + Guid.NewGuid().ToString("N")) + "/";
		// Passing true writes everything to one file named just "app", with no date.
		var logger = new wLogger("app", dir, true);
		logger.log("one");
		logger.flush();
		Assert.Contains("one", File.ReadAllText(dir + "app"));
		logger.disabled = true;
		logger.log("two");
		logger.flush();
		// Once disabled is set, later messages never reach the file, even after a flush.
		Assert.DoesNotContain("two", File.ReadAllText(dir + "app"));
	}

	[Fact]
	public async Task loggerFirstCallsTogetherStartOneWriter() {
		// Thirty rounds give the race between first log calls many chances to show up; the barrier
		// releases all 8 threads at once.
		for (int round = 0; round < 30; round++) {
			string dir = Path.Combine(Path.GetTempPath(), "log" + Guid.NewGuid().ToString("N")) + "/";
			var logger = new wLogger("app", dir, true);
			var barrier = new Barrier(8);
			var threads = Enumerable.Range(0, 8).Select(i => new Thread(() => { barrier.SignalAndWait(); for (int k = 0; k < 8; k++) logger.log("message " + i + "." + k); })).ToArray();
			foreach (Thread thread in threads) thread.Start();
			foreach (Thread thread in threads) thread.Join();
			var flush = Task.Run(() => logger.flush());
			// The flush must finish within 5 seconds.
			Assert.Same(flush, await Task.WhenAny(flush, Task.Delay(5000)));
			string text = File.ReadAllText(dir + "app");
			// Each n in 0..63 maps to thread n/8 and message n%8; for example, 13 expects "message
			// 1.5".
			Assert.All(Enumerable.Range(0, 64), n => Assert.Contains("  message " + n / 8 + "." + n % 8 + "\r\n", text));
		}
	}

	[Fact]
	public async Task pendingCounterLockAndWaitZero() {
		var counter = new wPendingCounter();
		// The count goes from 0 to 3, and increase returns true while the counter is unlocked.
		Assert.True(counter.increase(3));
		// A wait for a count above zero returns once another thread brings it there.
		var other = Task.Run(() => { Thread.Sleep(100); Assert.Equal(2, counter.decrease()); });
		// waitTwo can only return after the other task lowers the count from 3 to 2.
		var waitTwo = Task.Run(() => counter.waitCountLessThanOrEqualTo(2));
		Assert.Same(waitTwo, await Task.WhenAny(waitTwo, Task.Delay(5000)));
		await other;
		// After lockIncrement, increase fails and the count stays at 2, so the two decrements
		// below bring it to exactly zero while waitZeroCount blocks.
		counter.lockIncrement();
		Assert.False(counter.increase());
		Assert.True(counter.isLocked());
		var others = Enumerable.Range(0, 2).Select(i => Task.Run(() => { Thread.Sleep(100); counter.decrease(); })).ToArray();
		counter.waitZeroCount(true);
		Assert.Equal(0, counter.getCount());
		Assert.True(counter.isLockedAndZero());
		await Task.WhenAll(others);
	}

	[Fact]
	public void parallelForEachOverEnumerableOnSeveralThreads() {
		var seen = new ConcurrentDictionary<int, string>();
		// Items 100..119 arrive with indexes 0..19 across 4 threads, so each value should start
		// with the index plus 100.
		wParallel.forEach(Enumerable.Range(100, 20), 4, (index, item) => {
			Thread.Sleep(10);
			seen[index] = item + " " + Thread.CurrentThread.Name;
		});
		Assert.Equal(Enumerable.Range(0, 20), seen.Keys.OrderBy(i => i));
		Assert.All(seen, pair => Assert.StartsWith((pair.Key + 100) + " wParallel", pair.Value));
		// The second space-separated word of each value comes from the thread name, and more than
		// one distinct value shows that several threads ran.
		Assert.True(seen.Values.Select(v => v.Split(' ')[1]).Distinct().Count() > 1);
	}

	[Fact]
	public async Task parallelForEachOverRangeRunsEachIndexOnce() {
		int[] counts = new int[12];
		// The end bound is exclusive, so indexes 0 through 9 run exactly once and slots 10 and 11
		// stay 0.
		wParallel.forEach(0, 10, 3, i => Interlocked.Increment(ref counts[i]));
		Assert.Equal(Enumerable.Repeat(1, 10).Concat(new[] { 0, 0 }), counts);
		int runs = 0;
		// An empty range (5 to 5) must run nothing and return within 2 seconds.
		var empty = Task.Run(() => wParallel.forEach(5, 5, 2, i => Interlocked.Increment(ref runs), true));
		Assert.Same(empty, await Task.WhenAny(empty, Task.Delay(2000)));
		Assert.Equal(0, runs);
	}

	[Fact]
	public void randomSeededSequences() {
		// A fixed first output for seed 1 pins the algorithm, so any change to it fails here.
		Assert.Equal(1103527590, new wRandom(1).nextInt());
		wRandom a = new wRandom(42), b = new wRandom(42);
		Assert.Equal(a.nextBytes(16), b.nextBytes(16));
		double d = a.nextDouble();
		Assert.Equal(b.nextDouble(), d);
		Assert.InRange(d, 0, 0.9999999999);
		string s = a.nextString(50);
		Assert.Equal(b.nextString(50), s);
		Assert.Matches("^[a-zA-Z0-9]{50}$", s);
		// nextInt(7) stays within 0..6.
		Assert.All(Enumerable.Range(0, 100).Select(i => a.nextInt(7)), n => Assert.InRange(n, 0, 6));
	}

	[Fact]
	public async Task domainSetTriesEachOnceFromLastSuccess() {
		var domainSet = new wDomainSet("a", "b", "c");
		// Starting at "b" with every attempt failing, all three domains are tried once, beginning
		// at "b", and lastSuccessDomain does not move.
		domainSet.lastSuccessIndex = Array.IndexOf(domainSet.domains, "b");
		var tried = new System.Collections.Generic.List<string>();
		domainSet.forAnyDomain(domain => { tried.Add(domain); return false; });
		Assert.Equal(3, tried.Count);
		Assert.Equal("b", tried[0]);
		Assert.Equal("b", domainSet.lastSuccessDomain);

		tried.Clear();
		// The async overload stops at the first success, so "a" is the last domain tried and no
		// domain is repeated.
		await domainSet.forAnyDomain(async domain => { tried.Add(domain); await Task.Yield(); return domain == "a"; });
		Assert.Equal("a", domainSet.lastSuccessDomain);
		Assert.Equal(tried.Count, tried.Distinct().Count());
		Assert.Equal("a", tried.Last());

		domainSet.addDomains(new[] { "D" });
		Assert.Equal("D", domainSet.domains[3]);
		// contains matches regardless of case, so "d" finds the added "D"; adding domains leaves
		// lastSuccessDomain unchanged.
		Assert.True(domainSet.contains("d"));
		Assert.False(domainSet.contains("e"));
		Assert.Equal("a", domainSet.lastSuccessDomain);
	}
}
