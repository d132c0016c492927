namespace SQLLoginHelper {
    /// <summary>
    ///   Class used for access localized resources.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0"), 
     global::System.Diagnostics.DebuggerNonUserCodeAttribute(), 
     global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal class Resources {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal Resources() {
        }
        
        /// <summary>
        ///   Returns the cached ResourceManager instance used by this class.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("SQLLoginHelper.Resources", typeof(Resources).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        /// <summary>
        ///   Overrides the current thread's CurrentUICulture property for all
        ///   resource lookups using this strongly typed resource class.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Argument &apos;{0}&apos; can&apos;t be equal to null or empty..
        /// </summary>
        internal static string ArgumentCantBeNullOrEmpty {
            get {
                return ResourceManager.GetString("ArgumentCantBeNullOrEmpty", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Name of the argument that caused the exception must be specified..
        /// </summary>
        internal static string ArgumentNameMustBeSpecified {
            get {
                return ResourceManager.GetString("ArgumentNameMustBeSpecified", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized resource of type System.Drawing.Bitmap.
        /// </summary>
        internal static System.Drawing.Bitmap CloseConnection {
            get {
                object obj = ResourceManager.GetObject("CloseConnection", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   Looks up a localized resource of type System.Drawing.Bitmap.
        /// </summary>
        internal static System.Drawing.Bitmap Connect {
            get {
                object obj = ResourceManager.GetObject("Connect", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Connecting....
        /// </summary>
        internal static string Connecting {
            get {
                return ResourceManager.GetString("Connecting", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Connection closed..
        /// </summary>
        internal static string ConnectionClosed {
            get {
                return ResourceManager.GetString("ConnectionClosed", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Connection lost..
        /// </summary>
        internal static string ConnectionLost {
            get {
                return ResourceManager.GetString("ConnectionLost", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Connection state.
        /// </summary>
        internal static string ConnectionState {
            get {
                return ResourceManager.GetString("ConnectionState", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Close.
        /// </summary>
        internal static string ConnectionStateClose {
            get {
                return ResourceManager.GetString("ConnectionStateClose", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Open.
        /// </summary>
        internal static string ConnectionStateOpen {
            get {
                return ResourceManager.GetString("ConnectionStateOpen", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Connection state:.
        /// </summary>
        internal static string ConnectionStateTextFormat {
            get {
                return ResourceManager.GetString("ConnectionStateTextFormat", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Connection string must contain other information besides UID and Pwd properties..
        /// </summary>
        internal static string ConnectionStringMustContainOtherInformationBesidesUIDandPWD {
            get {
                return ResourceManager.GetString("ConnectionStringMustContainOtherInformationBesidesUIDandPWD", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Connection to server was established..
        /// </summary>
        internal static string ConnectionToServerWasEstablished {
            get {
                return ResourceManager.GetString("ConnectionToServerWasEstablished", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Error in the application.
        /// </summary>
        internal static string ErrorInTheApplication {
            get {
                return ResourceManager.GetString("ErrorInTheApplication", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Error occured during opening connection..
        /// </summary>
        internal static string ErrorOccuredDuringOpeningConnection {
            get {
                return ResourceManager.GetString("ErrorOccuredDuringOpeningConnection", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Error occured during opening connection:.
        /// </summary>
        internal static string ErrorOccuredDuringOpeningConnectionWithMessage {
            get {
                return ResourceManager.GetString("ErrorOccuredDuringOpeningConnectionWithMessage", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Executing....
        /// </summary>
        internal static string Executing {
            get {
                return ResourceManager.GetString("Executing", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Exiting application..
        /// </summary>
        internal static string ExitingApplication {
            get {
                return ResourceManager.GetString("ExitingApplication", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Fetching execution time....
        /// </summary>
        internal static string FetchingExecutionTime {
            get {
                return ResourceManager.GetString("FetchingExecutionTime", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Fetching execution time {0}.
        /// </summary>
        internal static string FetchingExecutionTimeFormat {
            get {
                return ResourceManager.GetString("FetchingExecutionTimeFormat", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Fetching trouble info....
        /// </summary>
        internal static string FetchingTroubleInfo {
            get {
                return ResourceManager.GetString("FetchingTroubleInfo", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Found servers:.
        /// </summary>
        internal static string FoundServers {
            get {
                return ResourceManager.GetString("FoundServers", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to SQL Login Helper.
        /// </summary>
        internal static string Greetings {
            get {
                return ResourceManager.GetString("Greetings", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Information about servers refreshed..
        /// </summary>
        internal static string InformationAboutServersRefreshed {
            get {
                return ResourceManager.GetString("InformationAboutServersRefreshed", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Loading....
        /// </summary>
        internal static string Loading {
            get {
                return ResourceManager.GetString("Loading", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized resource of type System.Drawing.Bitmap.
        /// </summary>
        internal static System.Drawing.Bitmap Monitor {
            get {
                object obj = ResourceManager.GetObject("Monitor", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Not connected..
        /// </summary>
        internal static string NotConnected {
            get {
                return ResourceManager.GetString("NotConnected", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The troubleshooter has not found any problems..
        /// </summary>
        internal static string NotFoundAnyProblems {
            get {
                return ResourceManager.GetString("NotFoundAnyProblems", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized resource of type System.Drawing.Icon.
        /// </summary>
        internal static System.Drawing.Icon OffLine {
            get {
                object obj = ResourceManager.GetObject("OffLine", resourceCulture);
                return ((System.Drawing.Icon)(obj));
            }
        }
        
        /// <summary>
        ///   Looks up a localized resource of type System.Drawing.Icon.
        /// </summary>
        internal static System.Drawing.Icon OnLine {
            get {
                object obj = ResourceManager.GetObject("OnLine", resourceCulture);
                return ((System.Drawing.Icon)(obj));
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Preparing troubleshooter....
        /// </summary>
        internal static string PreparingTroubleshooter {
            get {
                return ResourceManager.GetString("PreparingTroubleshooter", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Printing the last report....
        /// </summary>
        internal static string PrintingLastReport {
            get {
                return ResourceManager.GetString("PrintingLastReport", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to SQL Login Helper{0}.
        /// </summary>
        internal static string ProgramTitleWhenConnectedFormat {
            get {
                return ResourceManager.GetString("ProgramTitleWhenConnectedFormat", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Trying to re-establish connection....
        /// </summary>
        internal static string Reconnecting {
            get {
                return ResourceManager.GetString("Reconnecting", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Refreshing information about servers....
        /// </summary>
        internal static string RefreshingInformationAboutServers {
            get {
                return ResourceManager.GetString("RefreshingInformationAboutServers", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Report saved to file..
        /// </summary>
        internal static string ReportSavedToFile {
            get {
                return ResourceManager.GetString("ReportSavedToFile", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized resource of type System.Drawing.Bitmap.
        /// </summary>
        internal static System.Drawing.Bitmap Run {
            get {
                object obj = ResourceManager.GetObject("Run", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   Looks up a localized resource of type System.Drawing.Bitmap.
        /// </summary>
        internal static System.Drawing.Bitmap SaveReport {
            get {
                object obj = ResourceManager.GetObject("SaveReport", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to SQL Connection was damaged..
        /// </summary>
        internal static string SQLConnectionWasDamaged {
            get {
                return ResourceManager.GetString("SQLConnectionWasDamaged", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized resource of type System.Drawing.Bitmap.
        /// </summary>
        internal static System.Drawing.Bitmap SQLServer {
            get {
                object obj = ResourceManager.GetObject("SQLServer", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to There is no connection..
        /// </summary>
        internal static string ThereIsNoConnection {
            get {
                return ResourceManager.GetString("ThereIsNoConnection", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to There is no report..
        /// </summary>
        internal static string ThereIsNoReport {
            get {
                return ResourceManager.GetString("ThereIsNoReport", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Trouble info fetched..
        /// </summary>
        internal static string TroubleInfoFetched {
            get {
                return ResourceManager.GetString("TroubleInfoFetched", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Trying to close connection to the server....
        /// </summary>
        internal static string TryingToCloseConnectionToTheServer {
            get {
                return ResourceManager.GetString("TryingToCloseConnectionToTheServer", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Trying to open connection to the server....
        /// </summary>
        internal static string TryingToOpenConnectionToTheServer {
            get {
                return ResourceManager.GetString("TryingToOpenConnectionToTheServer", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Unhandled exception occured.
        /// </summary>
        internal static string UnhandledExceptionOccured {
            get {
                return ResourceManager.GetString("UnhandledExceptionOccured", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Wait until this request ended..
        /// </summary>
        internal static string WaitUntilThisRequestEnded {
            get {
                return ResourceManager.GetString("WaitUntilThisRequestEnded", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Wait while this operation not ended..
        /// </summary>
        internal static string WaitWhileThisOperationNotEnded {
            get {
                return ResourceManager.GetString("WaitWhileThisOperationNotEnded", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to We are sorry but there following error occured:.
        /// </summary>
        internal static string WeAreSorryButThereFollowingErrorOccured {
            get {
                return ResourceManager.GetString("WeAreSorryButThereFollowingErrorOccured", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to XEvents session not ready.
        /// </summary>
        internal static string XEventSessionNotReady {
            get {
                return ResourceManager.GetString("XEventSessionNotReady", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to XEvent session not yet ready.
        /// </summary>
        internal static string XEventSessionNotYetReady {
            get {
                return ResourceManager.GetString("XEventSessionNotYetReady", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to XEvent session ready.
        /// </summary>
        internal static string XEventSessionReady {
            get {
                return ResourceManager.GetString("XEventSessionReady", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to XEvents session state.
        /// </summary>
        internal static string XEventSessionState {
            get {
                return ResourceManager.GetString("XEventSessionState", resourceCulture);
            }
        }
    }
}
