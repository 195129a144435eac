/*
 * Runs a polling function on a background task until it stays idle for about twelve seconds, a
 * stop is requested, or a global stop or abort flag is seen. The function returns true while it
 * still has work, and that restarts the idle count. Start, Stop and IsReady share the task field:
 * a new task starts only when the previous one is absent or finished. ConsumeWholeQueue waits for
 * the task and then runs the function once more on the caller's thread.
 */
using System;
using System.Threading.Tasks;

namespace Dorletia.OnedriveModule.Model
{
    public class M365Timer
    {
        private Task task;
        private Func<bool> timerFunction;
        private string label;
        private bool consumeWholeQueue;
        /// <summary>
        /// Volatile because Stop sets it from another thread while the worker loop reads it.
        /// </summary>
        private volatile bool stopRequested;

        public M365Timer(Func<bool> action, string label)
        {
            this.timerFunction = action;
            this.label = label;
            Start();
        }

        public void Start()
        {
            // The stop flag is cleared before the running check, so calling Start on a timer that
            // is still running cancels an earlier Stop.
            stopRequested = false;
            if(!IsReady())
            {
                return;
            }
            consumeWholeQueue = false;
            task = Task.Run(delegate
            {
                {
                    // i counts consecutive idle passes. Each idle pass sleeps 100 ms, so 120 of
                    // them give roughly 12 seconds of quiet before the task ends.
                    for (int i = 1; i <= 120; i++)
                    {
                        try
                        {
                            bool bIsWorking = timerFunction.Invoke();
                            if (SingleTaskManager.STOP || stopRequested)
                            {
                                consumeWholeQueue = false;
                                break;

                            }
                            if (bIsWorking)
                            {
                                // Setting i to 0 and continuing lets the loop increment bring it
                                // back to 1. This restarts the idle count after any pass that did
                                // work.
                                i = 0;
                                continue;
                            }
                            // When a drain was requested, the function runs one final time before
                            // the loop exits. On abort the loop just exits.
                            if (consumeWholeQueue || varglobal.ABORT)
                            {
                                if (consumeWholeQueue)
                                {
                                    timerFunction.Invoke();
                                }
                                consumeWholeQueue = false;
                                break;
                            }
                            Utils.Wait(100);
                            continue;

                        } catch (Exception ex)
                        {
                            StatusIniFile.WriteStatus("ERRORS", "M365Timer - " + label, DateTime.Now.ToString("yyyyMMddHHmmssfff") + " - " + ex.singleLineMessage());
                            // An out-of-memory error pauses the loop for 15 one-second waits,
                            // writing a status line each second, before polling resumes. Any other
                            // error counts as one idle pass with no wait.
                            if (MemoryGuard.IsOutOfMemory(ex))
                            {
                                for (int retry_minutes = 1; retry_minutes <= 15; retry_minutes++)
                                {
                                    StatusIniFile.WriteStatus("ERRORS_MESSAGE", "M365Timer - " + label, string.Format("{0} - Troppa memoria occupata. Attendo {1}/{2} secondi", DateTime.Now.ToString("yyyyMMddHHmmss"), retry_minutes, 15));
                                    Utils.Wait(1000); //1 seconds
                                }
                            }
                        }
                    }
                }
                consumeWholeQueue = false;
            });
        }

        /// <summary>
        /// Sets the drain flag so the worker ends after its next idle pass, and blocks until the
        /// task finishes. It then calls the function one more time on this thread and ignores any
        /// exception.
        /// </summary>
        public void ConsumeWholeQueue()
        {
            consumeWholeQueue = true;
            if (task != null)
            {
                Task.WaitAll(task);
            }
            try
            {
                timerFunction.Invoke();
            }
            catch (Exception ex) { }
        }

        /// <summary>
        /// Returns at once when no task is running. Otherwise it only raises the flag and waits one
        /// second. The worker checks the flag only after its current function call returns, so the
        /// task may still be running when Stop returns.
        /// </summary>
        public void Stop()
        {
            if (IsReady())
            {
                return;
            }
            try
            {
                stopRequested = true;
            }
            catch (Exception ex)
            {
                StatusIniFile.WriteStatus("ERRORS", DateTime.Now.ToString("yyyyMMddHHmmssfff") + " - M365Timer - " + label, ex.singleLineMessage());
            }
            Utils.Wait(1000); //1 seconds
        }

        public bool IsReady()
        {
            if (task == null)
            {
                return true;
            }
            TaskStatus status = task.Status;
            // Each of these states means the task is not running. The task is then disposed, and
            // the timer may start a new one.
            bool alreadyDisposed = status == TaskStatus.Created || status == TaskStatus.RanToCompletion || status == TaskStatus.Canceled || status == TaskStatus.Faulted;
            if (alreadyDisposed)
            {
                task.Dispose();
                return true;
            }
            return false;
        }

        public TaskStatus GetStatus()
        {
            return task.Status;
        }

        /// <summary>
        /// Builds the timer on first use; its constructor already starts it. An existing timer is
        /// restarted only when its previous task has finished.
        /// </summary>
        public static void Create(ref M365Timer m365Timer, Func<bool> timerFunction, string label)
        {
            if (m365Timer == null)
            {
                m365Timer = new M365Timer(timerFunction, label);
            }

            if (m365Timer.IsReady())
            {
                m365Timer.Start();
            }
        }
    }
}
