using System;
using System.Collections.Concurrent;
using System.IO;
using System.Text;
using System.Threading;

namespace norveRio {
	/// <summary>
	/// Queues messages and writes them from one background thread in batches, so callers never wait
	/// on file I/O.
	/// </summary>
	public class wLogger {
		public bool disabled;
		public string logFileName;
		public string logPath;
		public bool allInOne;

		// 로그쓰기 쓰레드
		private bool isFlushing;
		private Thread thread;
		private ManualResetEventSlim logQueueEvent = new ManualResetEventSlim();
		private ConcurrentQueue<LogData> logQueue = new ConcurrentQueue<LogData>();

		public wLogger(string logFileName = null, string logPath = null, bool allInOne = false) {
			this.logFileName = logFileName ?? AppDomain.CurrentDomain.FriendlyName;
			this.logPath = logPath ?? AppDomain.CurrentDomain.BaseDirectory + "_logs\\";
			this.allInOne = allInOne;
		}

		public void log(string message) {
			try {
				// The writer thread is created on the first log call and sets itself back to null
				// on exit, so logging after flush starts a new one.
				// The lock lets callers that come at once start only one, and a writer that is
				// ending sees under it every message of a caller that still found it.
				lock (logQueue) {
					if (thread == null) {
						isFlushing = false;
						thread = new Thread(run) {
							IsBackground = true,
							Name = "wLogger (" + logFileName + ")"
						};
						thread.Start();
					}

					logQueue.Enqueue(new LogData {
						time = DateTime.UtcNow.Ticks,
						message = message,
					});
				}
				logQueueEvent.Set();
			} catch (Exception) { }
		}

		public void log(Exception exception, string additionalMessage = null) {
			logException(exception, additionalMessage);
		}

		public void logException(Exception exception, string additionalMessage = null) {
			if (exception is AggregateException) {
				foreach (Exception innerException in ((AggregateException)exception).Flatten().InnerExceptions) {
					string message = string.Format("0x{0} {1} {2}\r\n{3}", innerException.HResult.ToString("X8"),
						innerException.GetType().ToString(), innerException.Message, innerException.StackTrace); // AggregateException 에는 추가메세지가 붙지않음

					log(message);
				}
			} else {
				string message = string.Format("0x{0} {1} {2}{3}\r\n{4}", exception.HResult.ToString("X8"),
					exception.GetType().ToString(), exception.Message, additionalMessage == null ? "" : " " + additionalMessage, exception.StackTrace);

				log(message);
			}
		}

		// 큐에 남은 모든 데이터를 기록하고 쓰레드 종료할때까지 대기
		public void flush() {
			isFlushing = true;
			logQueueEvent.Set();
			thread?.Join();
		}

		// 모든 로그 파일 삭제
		public void deleteAll() {
			try {
				foreach (string fileName in Directory.GetFiles(logPath, allLogFileNames, SearchOption.TopDirectoryOnly)) {
					try {
						File.Delete(fileName);
					} catch (Exception) { }
				}
			} catch (Exception) { }
		}

		private void run() {
			uint timer = wStatic.getTimer; // 쓰레드 종료 타임아웃
			StringBuilder emptyStringBuilder = new StringBuilder();
			do {
				try {
					logQueueEvent.Wait();

					// With fewer than 8 messages waiting, the thread waits until 100 ms have
					// passed since the last write, so small bursts go out as one file append.
					if (!isFlushing && logQueue.Count < 8) {
						int sleepTime = (int)(wStatic.getTimer - timer);
						if (sleepTime < 100) {
							Thread.Sleep(100 - sleepTime);
						}
					}

					// Reset comes before draining, so a message queued during the drain sets the
					// event again and is not missed.
					logQueueEvent.Reset();
				} catch (Exception) { }

				while (logQueue.Count > 0) {
					StringBuilder stringBuilder = emptyStringBuilder;
					stringBuilder.Clear();

					// At most 64 entries go into one append, keeping each write bounded while the
					// queue keeps filling.
					for (int i = 0; i < 64; i++) {
						LogData logData;
						if (!logQueue.TryDequeue(out logData)) {
							break;
						}

						DateTime localTime = new DateTime(logData.time, DateTimeKind.Utc).ToLocalTime();
						stringBuilder.AppendFormat("{0:D2}:{1:D2}:{2:D2}.{3:D3}  {4}\r\n",
							localTime.Hour, localTime.Minute, localTime.Second, localTime.Millisecond, logData.message);
					}

					if (stringBuilder.Length > 0 && !disabled) {
						try {
							Directory.CreateDirectory(logPath);
							File.AppendAllText(currentLogFileName, stringBuilder.ToString());
						} catch (Exception) { }
					}
				}

				timer = wStatic.getTimer;

				// A flushed writer ends only when nothing is left queued.
				lock (logQueue) {
					if (isFlushing && logQueue.IsEmpty) thread = null;
				}
			} while (thread == Thread.CurrentThread);
		}

		/// <summary>
		/// Daily files are named from the local date, e.g. "app 2024-05-01.log"; allInOne uses the
		/// bare file name.
		/// </summary>
		public string currentLogFileName => logPath + logFileName + (allInOne ? "" : " " + dateToShortString(DateTime.Now) + ".log");

		private string allLogFileNames => logFileName + " *.log";

		private string dateToShortString(DateTime dateTime) {
			return string.Format("{0:D4}-{1:D2}-{2:D2}", dateTime.Year, dateTime.Month, dateTime.Day);
		}

		private struct LogData {
			public long time;
			public string message;
		}
	}
}
