using System;
using System.Threading;

namespace norveRio {
	/// <summary>
	/// Count of pending operations in the low 31 bits; the top bit is a lock that makes increase
	/// fail while decreases still go on.
	/// </summary>
	public class wPendingCounter : IDisposable {
		private const int W_PENDING_COUNTER_IS_LOCKED = -0x80000000; // 최상위 비트
		private const int W_PENDING_COUNTER_COUNT = 0x7fffffff; // int 의 모든 비트에서 최상위 비트를 제외

		private int pendingCount;
		private int pendingCountZeroEventState; // 0: Idle, 1: Doing, 2: Done, 3: Waiting
		private ManualResetEvent pendingCountZeroEvent;

		public bool increase(int count = 1) {
			int oldPendingCount;
			do {
				oldPendingCount = pendingCount;
				// Once locked, increase returns false so the count can only fall toward zero.
				if ((oldPendingCount & W_PENDING_COUNTER_IS_LOCKED) != 0) {
					return false;
				}
			} while (Interlocked.CompareExchange(ref pendingCount, oldPendingCount + count, oldPendingCount) != oldPendingCount);

			return true;
		}

		// 감소된 이후에 남은 대기중인 갯수를 리턴한다.
		public int decrease(int count = 1) {
			int newPendingCount = Interlocked.Add(ref pendingCount, -count) & W_PENDING_COUNTER_COUNT;

			// 대기
			if (pendingCountZeroEventState == 3 && Interlocked.CompareExchange(ref pendingCountZeroEventState, 2, 3) != 0) {
				pendingCountZeroEvent.Set();
			}

			return newPendingCount;
		}

		// locked & 0 일때만 true 를 반환
		public bool decreaseAndIsLockedAndZero() {
			int newPendingCount = Interlocked.Decrement(ref pendingCount);

			// 대기
			if (pendingCountZeroEventState == 3 && Interlocked.CompareExchange(ref pendingCountZeroEventState, 2, 3) != 0) {
				pendingCountZeroEvent.Set();
			}

			// True only for the caller whose decrement leaves the lock set and the count at zero.
			return newPendingCount == W_PENDING_COUNTER_IS_LOCKED;
		}

		// Lock 을 건다
		public int decreaseAndLock(int count = 1) {
			int oldPendingCount;
			do {
				oldPendingCount = pendingCount;
			} while (Interlocked.CompareExchange(ref pendingCount, W_PENDING_COUNTER_IS_LOCKED | (oldPendingCount - count), oldPendingCount) != oldPendingCount);

			int newPendingCount = (oldPendingCount - count) & W_PENDING_COUNTER_COUNT;

			// 대기
			if (pendingCountZeroEventState == 3 && Interlocked.CompareExchange(ref pendingCountZeroEventState, 2, 3) != 0) {
				pendingCountZeroEvent.Set();
			}

			return newPendingCount;
		}

		public int getCount() {
			return Interlocked.Add(ref pendingCount, 0) & W_PENDING_COUNTER_COUNT;
		}

		public bool hasPendings() {
			return getCount() != 0;
		}

		public bool isLocked() {
			return (Interlocked.Add(ref pendingCount, 0) & W_PENDING_COUNTER_IS_LOCKED) != 0;
		}

		public bool isLockedAndZero() {
			// 0x80000000 locked 이면서 0x7fffffff count 는 0 이다.
			return (Interlocked.Add(ref pendingCount, 0) == W_PENDING_COUNTER_IS_LOCKED);
		}

		// Lock 을 건다. 컬렉션 개체가 다 비더라도 이후 increase 가 되지 않도록 한다.
		public void lockIncrement() {
			int oldPendingCount;
			do {
				oldPendingCount = pendingCount;
			} while (Interlocked.CompareExchange(ref pendingCount, oldPendingCount | W_PENDING_COUNTER_IS_LOCKED, oldPendingCount) != oldPendingCount);
		}

		public void unLockIncrement() {
			int oldPendingCount;
			do {
				oldPendingCount = pendingCount;
			} while (Interlocked.CompareExchange(ref pendingCount, oldPendingCount & W_PENDING_COUNTER_COUNT, oldPendingCount) != oldPendingCount);
		}

		public void waitCountLessThanOrEqualTo(int count) {
			if (getCount() <= count)
				return;

			// Waiting 스레드가 없으면 만든다.
			if (pendingCountZeroEventState < 2) {
				if (Interlocked.CompareExchange(ref pendingCountZeroEventState, 1, 0) == 0) // 0: Idle, 1: Doing, 2: Done, 3: Waiting
				{
					// 만들고 초기화한다.
					pendingCountZeroEvent = new ManualResetEvent(false);
					pendingCountZeroEventState = 2;
				} else {
					while (pendingCountZeroEventState < 2) {
						Thread.Sleep(1);
					}
				}
			}

			for (; ; ) {
				// State 3 is set before the count is rechecked, so any decrease after the check
				// signals the event and the count is checked again.
				Interlocked.Exchange(ref pendingCountZeroEventState, 3);

				if (getCount() <= count) {
					break;
				}

				pendingCountZeroEvent.WaitOne();

				pendingCountZeroEvent.Reset();
			}
		}

		// lock 을 건다. 컬렉션 개체가 다 비더라도 이후 increase 가 되지 않도록 한다.
		public void waitZeroCount(bool lockIncrement) {
			if (lockIncrement) {
				this.lockIncrement();
			}

			waitCountLessThanOrEqualTo(0);
		}

		public void Dispose() {
			// Waits while another thread is still creating the event, so it is not left
			// undisposed.
			while (pendingCountZeroEventState == 1) {
				Thread.Sleep(1);
			}

			if (pendingCountZeroEventState >= 2) {
				pendingCountZeroEvent.Dispose();
			}
		}
	}
}
