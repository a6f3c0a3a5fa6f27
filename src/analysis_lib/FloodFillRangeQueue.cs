/*
 * Array-backed FIFO of FloodFillRange values, where Head marks the oldest entry and Count the live
 * entries after it. Enqueue doubles the array when the slots past Head run out. Dequeue on an
 * empty queue returns a default range instead of throwing.
 */
using OpenCvSharp;
using System;

namespace vellefen;

internal class FloodFillRangeQueue
{
    private FloodFillRange[] Range;

    /// <summary>
    /// 今見ている要素
    /// </summary>
    private int Head;

    /// <summary>
    /// 有効要素数
    /// </summary>
    public int Count { get; private set; }

    /// <summary>
    /// Headが指す要素（Dequeueされる要素）
    /// </summary>
    public FloodFillRange First => Range[Head];

    public FloodFillRangeQueue() : this(10000) { }

    public FloodFillRangeQueue(int initialSize)
    {
        Range = new FloodFillRange[initialSize];
        Head  = 0;
        Count = 0;
    }

    public void Enqueue(ref FloodFillRange r)
    {
        // 配列長さを使い切ったとき
        if (Count + Head == Range.Length)
        {
            // 2倍の長さの新しい配列を作る
            // 有効要素をコピーする．
            var newRange = new FloodFillRange[2 * Range.Length];
            // Already-dequeued slots are dropped. For example, length 4 with Head 3 and Count 1
            // becomes length 8 with that entry at index 0.
            Array.Copy(Range, Head, newRange, 0, Count);
            Range = newRange;
            Head  = 0;
        }

        Range[Head + Count++] = r;  // Enqueue
    }

    public FloodFillRange Dequeue()
    {
        var result = new FloodFillRange();

        if (Count > 0)
        {
            result = Range[Head];
            Range[Head] = new FloodFillRange(); // データ削除
            Head++;
            Count--;
        }

        return result;
    }
}
