/*
 * Holds application-wide settings as static properties, each a plain get/set over a private static
 * field with no validation or range checks, so any byte or int value is accepted. In the form code
 * only LogWindow, which enables logging when equal to 1, and delang, which chooses German over
 * English error text, are read or written. Numeric fields start at 0 and bool fields at false
 * whether or not they have an explicit initializer, while string and StreamWriter fields start as
 * null. There is one copy per application domain, shared by every caller without locking.
 */
using System;

using System.IO;
using System.IO.Ports;

namespace BiDiBLibBeispiel
{
    /// <summary>
    /// Nothing here reads a file or persists values; FormMain fills LogWindow from the XML config
    /// handler at start-up.
    /// </summary>
    static class GlobalConfig
    {
        /// <summary>
        /// Clock times and weekday are stored as raw bytes with no check that hours stay below 24
        /// or minutes below 60.
        /// </summary>
        private static byte _ClockStartHour = 0;
        private static byte _ClockEndeHour = 0;
        private static byte _ClockStartMin = 0;
        private static byte _ClockEndeMin = 0;
        private static byte _ClockWeekday = 0;

        /// <summary>
        /// The current clock values are separate fields from the start and end values, and nothing
        /// in this class keeps them in step.
        /// </summary>
        private static byte _ClockCurrentHour = 0;
        private static byte _ClockCurrentMin = 0;
        private static byte _ClockCurrentWeekday = 0;

        private static byte _ClockFaktor = 0;

        private static byte _ClockEndless = 0;
        private static byte _ClockRepeat = 0;

        private static byte _BoosterCount = 0;

        // DebugStatus: 0 = No Debug Writing, 1 = write Debug-Messages
        private static byte _DebugLevel = 0;
        // TraceStatus: 0 = No Tracing-Messages, 1 = CAN-Messages, 2 = CAN and Railcom Messages
        private static byte _TraceLevel = 0;

        // DevMode: 0 = No Dev-functions, 1 = Dev-functions1
        private static byte _DevMode = 0;

        private static byte _NumberOfLokControls = 0;

        private static Boolean _BoosterOn = false;
        private static byte _DCCOn = 0;
        /// <summary>
        /// Defaults to false, which makes buttonConnect_Click show its English port error text;
        /// true selects the German text.
        /// </summary>
        private static Boolean _delang = false;


        private static byte _InitSpeedToZero = 0;

        // BoosterAndDccOFF: 1 = Booster and DCC OFF, 2 = OPT Booster ON, 3 = Booster YELLOW ON
        private static byte _BoosterAndDccOFF;


        // WatchdogMSec: 100=10sec.
        private static int _WatchdogMSec = 0;
        /// <summary>
        /// Has no initializer, so WatchdogActiv is false until assigned, independent of the
        /// WatchdogMSec value.
        /// </summary>
        private static Boolean _WatchdogActiv;

        private static int _NodeTabWait = 0;
        private static int _NodeTreeDelete = 0;
        
        /// <summary>
        /// These int switches have no initializer and start at 0.
        /// </summary>
        private static int _DirectConnect;

        private static int _TechnicalView;
        private static int _TechnicalFeatureView;
        private static int _MenuAsBiDiBView;


        /// <summary>
        /// FormMain compares LogWindow with 1 only; LogWindowActiv is a separate field and is not
        /// set from LogWindow here.
        /// </summary>
        private static int _LogWindow;
        private static int _LogWindowActiv;
        /// <summary>
        /// This int LogFile is distinct from the string GlobalStatus.LogFile of the same name, so
        /// the class prefix decides which one is meant.
        /// </summary>
        private static int _LogFile = 0;
        private static int _LogFileActiv = 0;

        private static byte _SendDCC = 0;
        /// <summary>
        /// LogFileName and LogFileStream start as null; the property only stores the writer
        /// reference and nothing in this class opens, flushes or disposes it, so the code that
        /// assigns it owns its lifetime.
        /// </summary>
        private static string _LogFileName;
        private static StreamWriter _LogFileStream;

        /// <summary>
        /// The directory paths start as null and are neither combined nor checked here, so they
        /// must be assigned before paths are built from them.
        /// </summary>
        private static string _BaseAndPlugInDir;
        private static string _BaseAndAddOnDir;
        private static string _BaseAndCVXmlDir;

        private static string _BaseDataDir;
        private static string _UserDataDir;

        private static bool _ClockStatus;

        /// <summary>
        /// XPressNet starts false and XPressNetConfig null until assigned.
        /// </summary>
        private static bool _XPressNet;
        private static string _XPressNetConfig;

        /// <summary>
        /// Window counters start at 0 and, as bytes, wrap from 255 back to 0 if incremented past it
        /// in an unchecked context.
        /// </summary>
        private static byte _OpenTrackWindows = 0;
        private static byte _OpenPOMWindow = 0;

        private static byte _POM0Allowed = 0;

        /// <summary>
        /// Interface_Technology_old is a separate byte; assigning Interface_Technology does not
        /// update it, so a caller that wants to detect a change must copy the old value first.
        /// </summary>
        private static byte _Interface_Technology_old;
        private static byte _Interface_Technology;
        /// <summary>
        /// The IP address is held as a plain string with no parsing or format check.
        /// </summary>
        private static string _Interface_IPAdress;

        public static byte Interface_Technology
        {
            get { return _Interface_Technology; }
            set { _Interface_Technology = value; }
        }

        public static byte Interface_Technology_old
        {
            get { return _Interface_Technology_old; }
            set { _Interface_Technology_old = value; }
        }

        public static string Interface_IPAdress
        {
            get { return _Interface_IPAdress; }
            set { _Interface_IPAdress = value; }
        }

        public static string XPressNetConfig
        {
            get { return _XPressNetConfig; }
            set { _XPressNetConfig = value; }
        }

        public static bool XPressNet
        {
            get { return _XPressNet; }
            set { _XPressNet = value; }
        }

        public static string UserDataDir
        {
            get { return _UserDataDir; }
            set { _UserDataDir = value; }
        }


        public static string BaseDataDir
        {
            get { return _BaseDataDir; }
            set { _BaseDataDir = value; }
        }


        public static string BaseAndAddOnDir
        {
            get { return _BaseAndAddOnDir; }
            set { _BaseAndAddOnDir = value; }
        }


        public static string BaseAndPlugInDir
        {
            get { return _BaseAndPlugInDir; }
            set { _BaseAndPlugInDir = value; }
        }

        public static string BaseAndCVXmlDir
        {
            get { return _BaseAndCVXmlDir; }
            set { _BaseAndCVXmlDir = value; }
        }

        public static byte POM0Allowed
        {
            get { return _POM0Allowed; }
            set { _POM0Allowed = value; }
        }


        public static byte OpenPOMWindow
        {
            get { return _OpenPOMWindow; }
            set { _OpenPOMWindow = value; }
        }

        public static byte OpenTrackWindows
        {
            get { return _OpenTrackWindows; }
            set { _OpenTrackWindows = value; }
        }


        public static byte BoosterAndDccOFF
        {
            get { return _BoosterAndDccOFF; }
            set { _BoosterAndDccOFF = value; }
        }

        public static byte SendDCC
        {
            get { return _SendDCC; }
            set { _SendDCC = value; }
        }


        public static byte InitSpeedToZero
        {
            get { return _InitSpeedToZero; }
            set { _InitSpeedToZero = value; }
        }


        /// <summary>
        /// Stored in an int as written; no conversion to time units happens here.
        /// </summary>
        public static int WatchdogMSec
        {
            get { return _WatchdogMSec; }
            set { _WatchdogMSec = value; }
        }


        public static bool WatchdogActiv
        {
            get { return _WatchdogActiv; }
            set { _WatchdogActiv = value; }
        }


        public static bool delang
        {
            get { return _delang; }
            set { _delang = value; }
        }


        public static byte DCCOn
        {
            get { return _DCCOn; }
            set { _DCCOn = value; }
        }

        public static  bool BoosterOn
        {
            get { return _BoosterOn; }
            set { _BoosterOn = value; }
        }


        public static byte BoosterCount
        {
            get { return _BoosterCount; }
            set { _BoosterCount = value; }
        }


        public static byte NumberOfLokControls
        {
            get { return _NumberOfLokControls; }
            set { _NumberOfLokControls = value; }
        }


        public static byte DebugLevel
        {
            get { return _DebugLevel; }
            set { _DebugLevel = value; }
        }

        public static byte TraceLevel
        {
            get { return _TraceLevel; }
            set { _TraceLevel = value; }
        }


        public static byte DevMode
        {
            get { return _DevMode; }
            set { _DevMode = value; }
        }


        public static byte ClockEndless
        {
            get { return _ClockEndless; }
            set { _ClockEndless = value; }
        }

        public static byte ClockRepeat
        {
            get { return _ClockRepeat; }
            set { _ClockRepeat = value; }
        }

        public static byte ClockCurrentMin
        {
            get { return _ClockCurrentMin; }
            set { _ClockCurrentMin = value; }
        }

        public static byte ClockCurrentHour
        {
            get { return _ClockCurrentHour; }
            set { _ClockCurrentHour = value; }
        }

        public static byte ClockCurrentWeekday
        {
            get { return _ClockCurrentWeekday; }
            set { _ClockCurrentWeekday = value; }
        }

        public static byte ClockWeekday
        {
            get { return _ClockWeekday; }
            set { _ClockWeekday = value; }
        }

        public static bool ClockStatus
        {
            get { return _ClockStatus; }
            set { _ClockStatus = value; }
        }


        public static byte ClockFaktor
        {
            get { return _ClockFaktor; }
            set { _ClockFaktor = value; }
        }

        public static byte ClockStartMin
        {
            get { return _ClockStartMin; }
            set { _ClockStartMin = value; }
        }

        public static byte ClockEndeMin
        {
            get { return _ClockEndeMin; }
            set { _ClockEndeMin = value; }
        }

        public static byte ClockStartHour
        {
            get { return _ClockStartHour; }
            set { _ClockStartHour = value; }
        }

        public static byte ClockEndeHour
        {
            get { return _ClockEndeHour; }
            set { _ClockEndeHour = value; }
        }

        public static int NodeTabWait
        {
            get { return _NodeTabWait; }
            set { _NodeTabWait = value; }
        }

        public static int TechnicalView
        {
            get { return _TechnicalView; }
            set { _TechnicalView = value; }
        }

        public static int TechnicalFeatureView
        {
            get { return _TechnicalFeatureView; }
            set { _TechnicalFeatureView = value; }
        }

        public static int MenuAsBiDiBView
        {
            get { return _MenuAsBiDiBView; }
            set { _MenuAsBiDiBView = value; }
        }


        public static int NodeTreeDelete
        {
            get { return _NodeTreeDelete; }
            set { _NodeTreeDelete = value; }
        }

        public static int DirectConnect
        {
            get { return _DirectConnect; }
            set { _DirectConnect = value; }
        }

        /// <summary>
        /// Starts at 0, so logging stays off until the FormMain constructor assigns the config
        /// value.
        /// </summary>
        public static int LogWindow
        {
            get { return _LogWindow; }
            set { _LogWindow = value; }
        }

        public static int LogWindowActiv
        {
            get { return _LogWindowActiv; }
            set { _LogWindowActiv = value; }
        }

        public static int LogFile
        {
            get { return _LogFile; }
            set { _LogFile = value; }
        }

        public static int LogFileActiv
        {
            get { return _LogFileActiv; }
            set { _LogFileActiv = value; }
        }


        /// <summary>
        /// Returns the same writer object on every read, so all callers share one stream and its
        /// position.
        /// </summary>
        public static StreamWriter LogFileStream
        {
            get { return _LogFileStream; }
            set { _LogFileStream = value; }
        }


        public static string LogFileName
        {
            get { return _LogFileName; }
            set { _LogFileName = value; }
        }



    }



}
