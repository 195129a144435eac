/*
 * Writes queued mail items into one PST storage object on a background timer. Producers call
 * Enqueue, which blocks while the queue is longer than the global download limit, and a 500 ms
 * timer takes items off one at a time, calls WriteToPst on the held storage and updates the shared
 * progress counters and INI values for its main thread index. The volatile isWriting flag keeps
 * ticks from starting while a write runs and tells Consume when work is drained.
 */
using Aspose.Email.Storage.Pst;
using Microsoft.Exchange.WebServices.Data;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.Mail;
using System.Threading;
using aspose = Aspose.Email.Storage.Pst;

namespace Dorletia
{
    public class PstWriterThread
    {
        private string _guid;

        private System.Timers.Timer _checkTimer;

        

        public ConcurrentQueue<QueueItem> _itemsQueue {get; set;}
        private Aspose.Email.Storage.Pst.PersonalStorage _pstFile;
        private string _pstFilePath;

        private int _mainthreadIndex;

        private long _currentfolderTotalitemscount;

        private string _currentMailbox;



        /// <summary>
        /// Keeps the storage object passed in and writes every item into it; pstFilePath is used
        /// only by RefreshPstHandle to reopen the file. The timer starts at once.
        /// </summary>
        public PstWriterThread(ref aspose.PersonalStorage pstFile, string pstFilePath, int mainthreadIndex, long currentfolderTotalitemscount, string currentMailbox)
        {
            _itemsQueue = new ConcurrentQueue<QueueItem>();
            _pstFile = pstFile;
            _pstFilePath = pstFilePath;
            _guid = System.Guid.NewGuid().ToString();
            _mainthreadIndex = mainthreadIndex;
            _currentMailbox = currentMailbox;
            _currentfolderTotalitemscount = currentfolderTotalitemscount;
            ConsoleLog($"MAIN_THREAD_{_mainthreadIndex} - PST Writer Thread created with guid {_guid}");
            
            _StartCheckTimer();
        }


        /// <summary>
        /// Disposes the current handle, if any, before opening a new one from _pstFilePath, so this
        /// writer does not hold two handles to the file.
        /// </summary>
        private void RefreshPstHandle()
        {
            if(_pstFile != null)
            {
                _pstFile.Dispose();
            }
            _pstFile = aspose.PersonalStorage.FromFile(_pstFilePath);
        }

        /// <summary>
        /// Static, so all PstWriterThread instances share one lock for the global arrays and INI
        /// file.
        /// </summary>
        static private object _lockMe = new object();

        /// <summary>
        /// Adds one to the thread's total and processed counts, then recomputes the percentage by
        /// integer division, e.g. 150 processed of 400 gives 15000 / 400 = 37; a folder total of 0
        /// throws DivideByZeroException.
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
            _checkTimer.Elapsed += (s, e) =>
            {

                // Returns when the queue is empty or a write is under way; otherwise the flag is
                // set before dequeuing so later ticks back off.
                if (_itemsQueue.IsEmpty || isWriting) return;

                ConsoleLog($"{_guid}: ci sono {_itemsQueue.Count} elementi nella lista. Estraggo il primo elemento.");
                isWriting = true;
                bool dequeueRes = _itemsQueue.TryDequeue(out QueueItem itemStream);
                // The first exception repeats WriteToPst once with the same item; the second is
                // logged, clears isWriting and the item is dropped.
                int _maxRetryCountOnEmptyStream = 0;

                while (true)
                {
                    try
                    {
                        isWriting = true;
                        ConsoleLog(_guid + ": Inizio scrittura");
                        itemStream.WriteToPst(_pstFile);
                        ConsoleLog(_guid + ": Fine scrittura");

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

                        ConsoleLog(_guid + ": ErrorMessage: " + ex.Message);
                        ConsoleLog(_guid + ": ErrorStackTrace: " + ex.StackTrace);
                        ConsoleLog(_guid + ": ErrorCode: " + ex.HResult);
                        ConsoleLog(_guid + ": HexErrorCode:0x" + ex.HResult.ToString("X"));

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
        /// Waits until the queue is empty and no write is running, sleeping 2 seconds per pass only
        /// when idle, then stops the timer; the storage object is left open.
        /// </summary>
        public void Consume()
        {
            ConsoleLog("Consuming queue...");
            while(!_itemsQueue.IsEmpty || isWriting)
            {
                if (!isWriting)
                {
                    System.Threading.Thread.Sleep(2000);
                }
            }
            ConsoleLog("Queue consumed!");
            _checkTimer.Stop();
        }

        private volatile bool isWriting = false;

        /// <summary>
        /// Back-pressure: polls once a second while Count exceeds downloadQueueMaxLength and stops
        /// waiting at the limit, so with a limit of 100 a single producer waits at 101 items and
        /// can bring the queue to 101.
        /// </summary>
        public void Enqueue(QueueItem itemStream)
        {
            ConsoleLog($"{_guid}: ENQUEUEING {itemStream.GetItemType()} ITEM");

            while(_itemsQueue.Count > varglobal.downloadQueueMaxLength)
            {
                Thread.Sleep(1000);
            }

            _itemsQueue.Enqueue(itemStream);
        }

        /// <summary>
        /// itemId appears only in the log line; unlike the EML writer, it is not stored on the item
        /// before queuing.
        /// </summary>
        public void Enqueue(QueueItem itemStream, string itemId)
        {
            ConsoleLog($"{_guid}: ENQUEUEING {itemStream.GetItemType()} ITEM: {itemId}");

            while (_itemsQueue.Count > varglobal.downloadQueueMaxLength)
            {
                Thread.Sleep(1000);
            }

            _itemsQueue.Enqueue(itemStream);
        }

        /// <summary>
        /// Has an empty body, so every ConsoleLog call in this class produces no output, while
        /// errors still reach Utility.log.
        /// </summary>
        private void ConsoleLog(string message)
        {
        }
    }
}
