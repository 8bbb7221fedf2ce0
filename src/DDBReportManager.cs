/*
 * Keeps a list of adapter-start reports on disk and periodically sends them as one XML batch
 * through DDB. Each public Add call starts a background thread. That thread builds a reportData,
 * appends it to the shared savedReport and rewrites the save file. It then checks whether
 * daysBetweenReports whole days have passed since lastReport. All saved state is guarded by
 * locking the singleton's save object. After a successful send, the list is cleared, lastReport is
 * reset and the file is rewritten.
 */
using System;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using System.Collections.Generic;
using System.Threading;

using Amazon;

using NativeWifi;

namespace Ixledor.DriverDbClient
{
	[System.Reflection.Obfuscation(Feature = "xml serializable", Exclude = false)]
	public class reportData
	{
		public uint resultCode;
		public device dev;
		public driver drv;
        public system sys;
		public string swver;
		public string InstalledSoftware;
        public string OSPatches;

        /// <summary>
        /// Leaves device, driver and system null so XmlSerializer can build instances while reading
        /// the save file.
        /// </summary>
        public reportData()
        {
            resultCode = 0;
            dev = null;
            drv = null;
            sys = null;

            swver = BuildProps.Props.FullVersionStr;

            this.InstalledSoftware = "";
            this.OSPatches = "";
        }

		/// <summary>
		/// Runs every Client collector synchronously. resultCode stays 0 unless the caller sets it
		/// afterwards.
		/// </summary>
		public reportData(string adapterGuid)
		{
			resultCode = 0;
			dev = Ixledor.DriverDbClient.Client.GetDeviceFor(adapterGuid);
			drv = Ixledor.DriverDbClient.Client.GetDriverFor(adapterGuid);
            sys = Ixledor.DriverDbClient.Client.GetSystem();

            swver = BuildProps.Props.FullVersionStr;
            
            this.InstalledSoftware = Ixledor.DriverDbClient.Client.GetInstalledSoftware();
            this.OSPatches = Ixledor.DriverDbClient.Client.GetOSPatches();
		}
    }

    /// <summary>
    /// Root element name used when the list is serialized on its own for sending.
    /// </summary>
    [XmlRoot(ElementName = "reportList")]
    [System.Reflection.Obfuscation(Feature = "xml serializable", Exclude = false)]
    public class reportList : List<reportData>
    {

    }

    /// <summary>
    /// Basic reporting.  Reads and writes a file with the report data to be optimized later.
    /// </summary>
    public class DDBReportManager
    {
        protected static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(DDBReportManager));

        /// <summary>
        /// The save file path is this directory joined to file by a backslash. The constructor
        /// reads it and saveReportXml overwrites it.
        /// </summary>
        private static string directory = Library.Directories.Cache;
        private static string file = "ddb.report.xml";
        /// <summary>
        /// Assigned only in the constructor and never replaced, so it can serve as the lock object
        /// for all report state.
        /// </summary>
        private savedReport save;

        [System.Reflection.Obfuscation(Feature = "xml serializable", Exclude = false)]
        public class savedReport
        {
            public reportList reports;
            public DateTime lastReport;
            public int daysBetweenReports;
            public savedReport()
            {
                reports = new reportList();
                // A fresh save starts its clock now, so the first send comes no sooner than
                // daysBetweenReports days later.
                lastReport = DateTime.Now;
                daysBetweenReports = 7;
            }
        }

        protected delegate void dummyDelegate();

        private static object _sync = new object();
        private static DDBReportManager _self = null;

        /// <summary>
        /// Creates the single instance lazily under _sync, so the save file is first read on the
        /// first Add call.
        /// </summary>
        private static DDBReportManager Self
        {
            get
            {
                lock (_sync)
                    if (_self == null) _self = new DDBReportManager();
                return _self;
            }
        }

        //==================================

        private DDBReportManager()
        {
            // A missing file starts an empty save. A file that cannot be read or deserialized is
            // logged and also replaced by an empty save, which the next saveReportXml writes over.
            StreamReader sr = null;
            try
            {
                string filePath = directory + "\\" + file;
                if (System.IO.File.Exists(filePath))
                {
                    XmlSerializer ser = new XmlSerializer(typeof(savedReport));
                    sr = new StreamReader(filePath);
                    save = (savedReport)ser.Deserialize(sr);
                }
                else
                {
                    save = new savedReport();
                }
            }
            catch (Exception e)
            {
                log.Error("problem reading ddb report save file", e);
                save = new savedReport();
            }
            finally
            {
                try
                {
                    if (sr != null)
                        sr.Close();
                }
                catch (Exception)
                {
                }
            }
        }

        //==================================

        public static Thread AddSuccessfulStart()
        {
            return Self.addSuccessfulStart(getFirstHNGuid());
        }

        /// <summary>
        /// Returns the GUID of the first WLAN interface that supports a hosted network. Falls back
        /// to a fixed GUID string when there is none or enumeration throws.
        /// </summary>
        private static string getFirstHNGuid()
        {
            try
            {
                var w = new WlanClient();
                foreach (var wlanIface in w.Interfaces)
                {
                    if (wlanIface.GetHostedNetworkSupport())
                    {
                        return wlanIface.InterfaceGuid.ToString();
                    }
                }
            }
            catch (Exception)
            {
            }

            return "00000000-0000-0000-0000-000000000000";
        }

        public static Thread AddSuccessfulStart(string adapterGuid)
        {
            return Self.addSuccessfulStart(adapterGuid);
        }

        public static Thread AddErrorStart(uint errorCode)
        {
            return Self.addErrorStart(getFirstHNGuid(), errorCode);
        }

        public static Thread AddErrorStart(string adapterGuid, uint errorCode)
        {
            return Self.addErrorStart(adapterGuid, errorCode);
        }

        /// <summary>
        /// Returns the already started background thread so a caller may Join it. Exceptions inside
        /// the thread are only logged.
        /// </summary>
        private Thread addSuccessfulStart(string adapterGuid)
        {
            var t = new Thread(new ThreadStart(() =>
                {
                    try
                    {
                        reportData report;
                        // Collection, append and file write share one lock so concurrent starts
                        // never interleave list changes or file writes. checkShouldReport then
                        // takes the lock on its own.
                        lock (save)
                        {
                            report = new reportData(adapterGuid);
                            save.reports.Add(report);
                            saveReportXml();
                        }
                        checkShouldReport();
                    }
                    catch (Exception e)
                    {
                        log.Error("problem adding success report", e);
                    }
                }));
            t.IsBackground = true;
            t.Name = "DDBAddSuccess";
            t.Start();
            return t;
        }

        private Thread addErrorStart(string adapterGuid, uint errorCode)
        {
            var t = new Thread(new ThreadStart(() =>
            {
                try
                {
                    reportData report;
                    lock (save)
                    {
                        report = new reportData(adapterGuid);
                        // The error code is the only difference from a success report, whose
                        // resultCode stays 0.
                        report.resultCode = errorCode;
                        save.reports.Add(report);
                        saveReportXml();
                    }
                    checkShouldReport();
                }
                catch (Exception e)
                {
                    log.Error("problem adding error report", e);
                }
            }));
            t.IsBackground = true;
            t.Name = "DDBAddError";
            t.Start();
            return t;
        }

        private void checkShouldReport()
        {
            try
            {
                lock (save)
                {
                    DateTime now = DateTime.Now;
                    log.Debug("it has been " + now.Subtract(save.lastReport).Days + " days since last report");
                    // TimeSpan.Days counts whole days. With the default of 7, a gap of 6 days 23
                    // hours gives 6, so nothing is sent.
                    if (now.Subtract(save.lastReport).Days >= save.daysBetweenReports)
                    {
                        log.Debug("will do report");
                        if (save.reports.Count > 0)
                        {
                            XmlSerializer ser = new XmlSerializer(typeof(reportList));
                            XmlSerializerNamespaces ns = new XmlSerializerNamespaces();
                            // The empty prefix mapping and OmitXmlDeclaration keep namespace
                            // declarations and the XML header out of the message.
                            ns.Add("", "");
                            StringWriter sw = new StringWriter();
                            XmlWriter writer = XmlWriter.Create(sw, new XmlWriterSettings() { OmitXmlDeclaration = true });
                            ser.Serialize(writer, save.reports, ns);
                            DDB ddb = new DDB();
                            // On false, the reports and lastReport are left unchanged, so the next
                            // Add retries the send. The lock is held during the network send, so
                            // other report threads wait.
                            if (ddb.SendReport(sw.ToString()))
                            {
                                log.Debug("sent hotspot start reports");
                                save.reports.Clear();
                                save.lastReport = now;
                                saveReportXml();
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                log.Error("problem determining if should report", e);
            }
        }

        /// <summary>
        /// Locking save again works on the Add path because Monitor locks are reentrant for the
        /// thread that already holds them. Creates the cache directory if needed and overwrites any
        /// previous file.
        /// </summary>
        private void saveReportXml()
        {
            StreamWriter sw = null;
            try
            {
                lock (save)
                {
                    if(!Directory.Exists(directory))
                    {
                        Directory.CreateDirectory(directory);
                    }

                    XmlSerializer ser = new XmlSerializer(typeof(savedReport));
                    sw = new StreamWriter(directory + "\\" + file);
                    ser.Serialize(sw, save);
                }
            }
            catch (Exception e)
            {
                log.Error("problem saving report xml", e);
            }
            finally
            {
                try
                {
                    if (sw != null)
                        sw.Close();
                }
                catch (Exception)
                {
                }
            }
        }
    }
}
