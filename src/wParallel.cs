/*
 * Runs a body on up to maxDegreeOfParallelism dedicated threads. Each thread takes the next item
 * or number from shared state under a lock until none is left, and all threads are joined before
 * returning. Exceptions from the body are swallowed, and the generic form passes each item's
 * position, counted from 0 in enumeration order.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace norveRio {
	public class wParallel {
		// 가급적 버퍼사이즈는 클린업되지 않는 공간확보를 위해 enumerator 로 하지말고 배열을 사용한다. 
		// 또한 갯수를 알고있어 리스트에 넣을필요도 없다.
		public static void forEach<TSource>(IEnumerable<TSource> source, int maxDegreeOfParallelism, Action<int, TSource> body, bool isBackground = false) {
			int index = 0;
			// The enumerator and index are shared by all threads. Every MoveNext, Current read and
			// index increment happens under a lock on the enumerator.
			IEnumerator<TSource> sourceEnumerator = source.GetEnumerator();

			List<Thread> threads = new List<Thread>(maxDegreeOfParallelism);
			// A thread is started only while items remain, so an empty source starts none and
			// returns at once.
			while (threads.Count < maxDegreeOfParallelism) {
				int firstIndex;
				TSource firstSource;
				lock (sourceEnumerator) {
					if (!sourceEnumerator.MoveNext()) {
						break;
					}

					firstIndex = index++;
					firstSource = sourceEnumerator.Current;
				}

				Thread thread = new Thread(arg => {
					Tuple<int, TSource> tuple = (Tuple<int, TSource>)arg;
					int currentIndex = tuple.Item1;
					TSource currentSource = tuple.Item2;
					while (true) {
						try {
							body(currentIndex, currentSource);
						} catch (Exception) { }

						lock (sourceEnumerator) {
							if (!sourceEnumerator.MoveNext()) {
								break;
							}

							currentIndex = index++;
							currentSource = sourceEnumerator.Current;
						}
					}
				}) {
					IsBackground = isBackground,
					Name = $"wParallel{threads.Count + 1}"
				};

				thread.Start(Tuple.Create(firstIndex, firstSource));

				threads.Add(thread);
			}

			foreach (Thread thread in threads) {
				thread.Join();
			}
		}

		/// <summary>
		/// Hands out every value from beginIndex to endIndex - 1 once; an empty range runs none.
		/// </summary>
		public static void forEach(int beginIndex, int endIndex, int maxDegreeOfParallelism, Action<int> body, bool isBackground = false) {
			int index = beginIndex;
			List<Thread> threads = new List<Thread>(maxDegreeOfParallelism);
			// With the range 0 to 10 and a degree of 3, threads start with 0, 1 and 2, then take 3
			// to 9 as each one finishes. The threads list doubles as the lock object.
			while (threads.Count < maxDegreeOfParallelism) {
				int firstValue;
				lock (threads) {
					if (index >= endIndex) {
						break;
					}

					firstValue = index++;
				}

				Thread thread = new Thread(arg => {
					int currentValue = (int)arg;
					while (true) {
						try {
							body(currentValue);
						} catch (Exception) { }

						lock (threads) {
							if (index >= endIndex) {
								break;
							}

							currentValue = index++;
						}
					}
				}) {
					IsBackground = isBackground,
					Name = $"wParallel{threads.Count + 1}"
				};

				thread.Start(firstValue);

				threads.Add(thread);
			}

			foreach (Thread thread in threads) {
				thread.Join();
			}
		}
	}
}
