/*
 * Runs as a windowless background process driven by one-shot timers: the first fires after one
 * second, and each tick arms a fresh one-minute timer when its work ends, so ticks never overlap.
 * Each tick restores orphaned .tmp profile files. It refreshes version information and starts a
 * user-count thread on the first tick and then every twelve hours. It runs the data, database,
 * FSRM and export updates and checks licensing on a counter schedule. Failures are written through
 * the file error handler under the agent's ErrorLogs folder.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.IO;
using System.Threading;

namespace ZalveDex
{
    static class Program
    {
        #region Data Members

        /// <summary>
        /// Created in Main before the first timer starts, so every tick can rely on it.
        /// </summary>
        private static UpdationAgent agent = null;
        private static DateTime m_dtLastUpdated;
        /// <summary>
        /// Forces the version refresh on the first tick, even though the timestamp was just set.
        /// </summary>
        private static bool m_bFirstRun;

        private static DateTime m_dtLastUpdatedDBInfo;
        private static bool m_bFirstRunDBInfo;

        /// <summary>
        /// Licensing runs at 0 and at 5; at 5 it is reset to 1 and then incremented to 2. Licensing
        /// therefore runs on ticks 1, 6, 10, 14 and so on.
        /// </summary>
        private static int iFifteenMinutesCounter = 0;
        #endregion

        #region Methods

        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            agent = new UpdationAgent();
            m_dtLastUpdated = DateTime.Now;
            m_bFirstRun = true;

            m_dtLastUpdatedDBInfo = DateTime.Now;
            m_bFirstRunDBInfo = true;

            double iInterval = 1000;
            System.Timers.Timer ObjectWndTimer = new System.Timers.Timer(iInterval);
            ObjectWndTimer.Elapsed += new System.Timers.ElapsedEventHandler(timer1_Elapsed);
            // The timer fires once; the callback creates the next timer itself.
            ObjectWndTimer.AutoReset = false;
            ObjectWndTimer.Start();


            // A message loop with no form keeps the process alive while timer callbacks run on
            // pool threads.
            Application.Run();
        }

        /// <summary>
        /// This event is triggered whenever the timer elapses.
        /// </summary>
        static void timer1_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            try
            {
                // This inner catch keeps a file-system failure from skipping the scheduled updates
                // below.
                try
                {
                    // Restore the .tmp files whose original file no longer exists
                    var files = Directory.EnumerateFiles(agent.DDCPath + @"\Profiles");
                    List<string> MasterLstDel = new List<string>();
                    List<string> MasterLstRen = new List<string>();

                    foreach (var filename in files)
                    {
                        if (filename.EndsWith(".tmp"))
                        {
                            // For example, "x.dat.tmp" becomes "x.dat".
                            var originalFile = filename.Substring(0, filename.LastIndexOf('.'));
                            if (File.Exists(originalFile) == false)
                            {
                                // Files are collected first and renamed after enumeration, so the
                                // lazy directory enumeration is not disturbed.
                                MasterLstRen.Add(filename);
                            }
                        }

                    }

                    for (int i = 0; i < MasterLstRen.Count(); i++)
                    {
                        var originalFile = MasterLstRen[i].Substring(0, MasterLstRen[i].LastIndexOf('.'));
                        File.Move(MasterLstRen[i], originalFile);
                    }


                    for (int i = 0; i < MasterLstDel.Count(); i++)
                    {
                        File.Delete(MasterLstDel[i]);
                    }
                }
                catch
                {

                }

                //Check if 12 hours elapsed since the version information was last fetched
                if (m_bFirstRun || DateTime.Now.Subtract(m_dtLastUpdated).TotalMinutes >= 60 * 12)
                {
                    {
                        try
                        {
                            agent.UpdateVersionInfo();
                            // The flag and timestamp change only after UpdateVersionInfo succeeds,
                            // so a failure retries on the next tick.
                            m_bFirstRun = false;
                            // The user count runs on its own thread and is not awaited, so the
                            // tick continues at once.
                            System.Threading.Thread th = new Thread(agent.UpdateUserCount);
                            th.Start();
                            m_dtLastUpdated = DateTime.Now;
                        }
                        catch (Exception ex)
                        {
                            var errorHandler = Errors.FileErrorHandler.GetErrorHandler(agent.DDCPath + @"\ErrorLogs");
                            errorHandler.HandleError(ex.ToString());
                        }
                    }
                }

                if (m_bFirstRunDBInfo || DateTime.Now.Subtract(m_dtLastUpdatedDBInfo).TotalMinutes >= 5 )
                {
                    m_bFirstRunDBInfo = false;
                    m_dtLastUpdatedDBInfo = DateTime.Now;
                }
                // These updates run on every tick, regardless of the schedules above.
                agent.UpdateDataFiles();
                agent.UpdateDatabase();
                agent.UpdateFsrmStatus();
                agent.ExportDataToNewDbOnRequest();

                if (iFifteenMinutesCounter == 5 || iFifteenMinutesCounter == 0)
                {
                    agent.UpdateLicensingStatus();

                    if (iFifteenMinutesCounter == 5)
                    {
                        iFifteenMinutesCounter = 1;
                    }
                }
            }
            catch (Exception exp)
            {
                var errorHandler = Errors.FileErrorHandler.GetErrorHandler(agent.DDCPath + @"\ErrorLogs");
                errorHandler.HandleError(exp.ToString());
            }

            // Increments even after an exception, so the licensing schedule keeps advancing.
            iFifteenMinutesCounter++;

            double iInterval = 60 * 1000;
            System.Timers.Timer ObjectWndTimer = new System.Timers.Timer(iInterval);
            ObjectWndTimer.Elapsed += new System.Timers.ElapsedEventHandler(timer1_Elapsed);
            ObjectWndTimer.AutoReset = false;
            ObjectWndTimer.Start();
        }

        #endregion

    }
}
