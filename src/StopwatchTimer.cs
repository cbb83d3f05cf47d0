using System.Diagnostics;

public class StopwatchTimer {
	private Stopwatch stopwatch;
	
	public StopwatchTimer() {
		stopwatch = new Stopwatch();
	}
	
	public void Start(bool reset = true) {
		if (reset) {
			stopwatch.Reset();
		}
		stopwatch.Start();
	}
	
	/// <summary>
	/// Starts the shared GameUtils.LoadTimer timer, not this instance's stopwatch, and reports
	/// whether this call was the one that started it.
	/// </summary>
	public bool EnsureStarted() {
		if (!GameUtils.LoadTimer.IsRunning()) {
			GameUtils.LoadTimer.Start();
			return true;
		}
		return false;
	}
	
	public void Reset() {
		stopwatch.Reset();
	}
	
	public void Stop() {
		stopwatch.Stop();
	}
	
	public double ElapsedMilliseconds() {
		return stopwatch.Elapsed.TotalMilliseconds;
	}
	
	public bool IsRunning() {
		return stopwatch.IsRunning;
	}
}
