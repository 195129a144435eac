/*
 * Writes queued mail items to individual files under a destination folder on a background timer.
 * Producers call Enqueue, and a 500 ms timer takes one item at a time off the concurrent queue,
 * writes it under a hashed file name and bumps the shared progress counters and INI values for its
 * main thread index. The volatile isWriting flag keeps ticks from starting while a write runs and
 * tells Consume when the work is drained. Stop instead discards whatever is still queued.
 */
using Aspose.Email.Storage.Pst;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.Mail;
using System.Threading;
using aspose = Aspose.Email.Storage.Pst;

namespace Dorletia
{
    public class EmlWriterThread
    {
        private string _guid;

        private System.Timers.Timer _checkTimer;


        public ConcurrentQueue<QueueItem> _itemsQueue {get; set;}

        private int _mainthreadIndex;

        private long _currentfolderTotalitemscount;


        private string _destFilePath;

        private string _currentMailbox;



        /// <summary>
        /// Starts the timer immediately, so items enqueued after construction begin writing within
        /// about half a second; mainthreadIndex picks the slots in the global progress arrays and
        /// INI sections, and the folder total is the divisor for the percentage.
        /// </summary>
        public EmlWriterThread(string destFilePath, int mainthreadIndex, long currentfolderTotalitemscount, string currentMailbox)
        {
            _itemsQueue = new ConcurrentQueue<QueueItem>();
            _destFilePath = destFilePath;
            _guid = System.Guid.NewGuid().ToString();
            _mainthreadIndex = mainthreadIndex;
            _currentMailbox = currentMailbox;
            _currentfolderTotalitemscount = currentfolderTotalitemscount;
            Console.WriteLine($"MAIN_THREAD_{_mainthreadIndex} - EML Writer Thread created with guid {_guid}");
            
            _StartCheckTimer();
        }


        /// <summary>
        /// Static, so every EmlWriterThread instance serializes its updates to the shared global
        /// arrays and INI file through this one lock.
        /// </summary>
        private static object _lockMe = new object();

        /// <summary>
        /// Counts one more item for the thread and rewrites its INI entries. The percentage uses
        /// integer division: 37 processed of 200 gives 3700 / 200 = 18. A folder total of 0 throws
        /// DivideByZeroException here.
        /// </summary>
        private void UpdateProgress()
        {
            lock (_lockMe)
            {
                varglobal.totalitemsArray[_mainthreadIndex]++;
                varglobal.processeditemsArray[_mainthreadIndex]++;
                varglobal.ini.IniWriteValue("PROGRESS" + (_mainthreadIndex + 1).ToString(), "processed_items", varglobal.processeditemsArray[_mainthreadIndex].ToString());
                varglobal.ini.IniWriteValue("ACCOUNT_ITEMS_COUNTER", _currentMailbox, varglobal.totalitemsArray[_mainthreadIndex].ToString());
                varglobal.folderprogressArray[_mainthreadIndex] = (int)(varglobal.processeditemsArray[_mainthreadIndex] * 100 / _currentfolderTotalitemscount);
                varglobal.ini.IniWriteValue("PROGRESS" + (_mainthreadIndex + 1).ToString(), "progress", varglobal.folderprogressArray[_mainthreadIndex].ToString());
            }
        }
        private void _StartCheckTimer()
        {
            _checkTimer = new System.Timers.Timer(500);
            
            _checkTimer.AutoReset = true;
            _checkTimer.Enabled = true;
            // Elapsed runs on a thread-pool thread; a tick that finds the queue empty or a write
            // under way returns without dequeuing.
            _checkTimer.Elapsed += (s, e) =>
            {

                if (_itemsQueue.IsEmpty || isWriting) return;

                Console.WriteLine($"{_guid}: ci sono {_itemsQueue.Count} elementi nella lista. Estraggo il primo elemento.");
                isWriting = true;
                bool dequeueRes = _itemsQueue.TryDequeue(out QueueItem itemStream);
                // The dequeue can come back empty; clearing the flag here lets the next tick try
                // again.
                if (itemStream == null) { isWriting = false; return; }
                // Counts failures for this item: the first exception repeats the write once, the
                // second clears isWriting and the item is dropped after its error is logged.
                int _maxRetryCountOnEmptyStream = 0;

                
                while (true)
                {
                    try
                    {
                        isWriting = true;
                        Console.WriteLine(_guid + ": Inizio scrittura");
                        // The file name comes from Utility.HashSha256 applied to ItemId rather
                        // than the raw id.
                        string fileNameHashed = Utility.HashSha256(itemStream.ItemId);
                        itemStream.Write(_destFilePath, fileNameHashed);
                        Console.WriteLine(_guid + ": Fine scrittura");

                        isWriting = false;
                        // SEGNARE AGGIORNAMENTO PROGRESS
                        UpdateProgress();
                    }
                    catch (Exception ex)
                    {
                        Utility.log(@"ErrorMessage: " + ex.Message);
                        Utility.log(@"ErrorStackTrace: " + ex.StackTrace);
                        Utility.log(@"ErrorCode: " + ex.HResult);
                        Utility.log(@"HexErrorCode:0x" + ex.HResult.ToString("X"));

                        Console.WriteLine(_guid + ": ErrorMessage: " + ex.Message);
                        Console.WriteLine(_guid + ": ErrorStackTrace: " + ex.StackTrace);
                        Console.WriteLine(_guid + ": ErrorCode: " + ex.HResult);
                        Console.WriteLine(_guid + ": HexErrorCode:0x" + ex.HResult.ToString("X"));

                        if (_maxRetryCountOnEmptyStream < 1)
                        {
                            _maxRetryCountOnEmptyStream++;
                            continue;
                        }
                        else
                        {
                            isWriting = false;
                        }
                    }

                    break;
                }
            };
            _checkTimer.Start();
        }

        /// <summary>
        /// Blocks the caller until the queue is empty and no write is running, then stops the
        /// timer; it sleeps 2 seconds per pass only while idle and spins without sleeping during a
        /// write.
        /// </summary>
        public void Consume()
        {
            Console.WriteLine("Consuming queue...");
            while(!_itemsQueue.IsEmpty || isWriting)
            {
                if (!isWriting)
                {
                    System.Threading.Thread.Sleep(2000);
                }
            }
            Console.WriteLine("Queue consumed!");
            _checkTimer.Stop();
        }

        private volatile bool isWriting = false;

        public void Enqueue(QueueItem item)
        {
            Console.WriteLine($"{_guid}: ENQUEUEING {item.GetItemType()} ITEM");
            _itemsQueue.Enqueue(item);
        }

        /// <summary>
        /// Sets ItemId before queuing, which is the value later hashed into the file name; the
        /// single-argument overload keeps whatever ItemId the item already has.
        /// </summary>
        public void Enqueue(QueueItem item, string itemId)
        {
            Console.WriteLine($"{_guid}: ENQUEUEING {item.GetItemType()} ITEM: {itemId}");

            item.ItemId = itemId;

            _itemsQueue.Enqueue(item);
        }

        /// <summary>
        /// Stops the timer and empties the queue, discarding unwritten items; a write already
        /// running when this is called is not waited for.
        /// </summary>
        public void Stop()
        {
            _checkTimer.Stop();
            while(_itemsQueue.TryDequeue(out _)) { }
        }
    }
}
