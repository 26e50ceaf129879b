/*
 * Shows Dutch-language error, question and warning dialogs and records errors and messages as rows
 * in a SQL Server database, and can also trim a text log in the application folder. HandleError
 * turns an exception into one text plus a stack-trace text, may show it to the user, and then logs
 * it. Every log path ends in _WriteMessageToDb and then InsertToDb, which calls the
 * ApplicatieErrorLogInsert stored procedure. The dbConnection setter creates the shared database
 * object, so it must be set before logging. Until then, every logged message is silently dropped.
 */
using System;
using System.Windows.Forms;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Data.Common;
using Microsoft.Practices.EnterpriseLibrary.Data;
using Microsoft.Practices.EnterpriseLibrary.Data.Sql;
using System.Text;
using System.IO;
using System.Security.Principal;


namespace ValnoNia
{	
	#region Class : Log
    public static class Log 
    {
        #region Enums
		/// <summary>
		/// Chooses what HandleError does: LogOnlyPolicy only logs, NotifyPolicy also shows an error
		/// dialog before logging.
		/// </summary>
		public enum PolicyType : int
		{
			LogOnlyPolicy		= 0,
			NotifyPolicy		= 1
		}
		#endregion

		#region Class Variables
		private static bool m_SaveLogAsXml = false;
		/// <summary>
		/// Size threshold in bytes (2 MiB) above which ShrinkLogFile trims the log; half of it is
		/// the target size after trimming.
		/// </summary>
		private const int maxLogFileSize = 2097152;
		#endregion

		#region Properties
		public static bool SaveLogAsXml
		{
			get
			{
				return m_SaveLogAsXml;
			}
			set
			{
				m_SaveLogAsXml = value;
			}
        }

        /// <summary>
        /// Null or empty means the executable's folder is used; otherwise only the folder part of
        /// this path is used by _AppPath.
        /// </summary>
        private static string _LogFile = null;
		public static string LogFile
		{
			get
			{
				return _LogFile;
			}
			set
			{
				_LogFile = value;
			}
		}

        /// <summary>
        /// Stays null until dbConnection is set, and while it is null _WriteMessageToDb writes
        /// nothing.
        /// </summary>
        private static Database dbEL;
        private static string _dbConnection;
        public static string dbConnection
        {
            get { return _dbConnection; }
            // Each assignment replaces the database object, so later messages go to the newest
            // connection string.
            set { _dbConnection = value; dbEL = new SqlDatabase(value); }
        }
        #endregion

        #region Methods

        #region Public Methods
        
		/// <summary>
		/// Handles an error
		/// </summary>
		/// <param name="ex">Exception raised</param>
		/// <param name="policyType">Defines what sort of action is taken</param>
		public static void HandleError(Exception ex, PolicyType policyType, string functionName)
		{
			// Resets any wait cursor so it is not left showing while a dialog is open or after the
			// error.
			Cursor.Current = Cursors.Default;
			
			string errorMessage = string.Empty;
			string stackTrace = string.Empty;

            errorMessage = ex.Message;
            stackTrace = ex.StackTrace;           
			

			// Only one level of inner exception is added: its message and stack trace follow the
			// outer trace, each after a blank line.
			if (ex.InnerException != null)
			{
				stackTrace	= stackTrace	+ System.Environment.NewLine + System.Environment.NewLine
										+ ex.InnerException.Message;
				stackTrace	= stackTrace	+ System.Environment.NewLine + System.Environment.NewLine
										+ ex.InnerException.StackTrace;
			}
			
			// A null or empty name adds no prefix.
			if (!string.IsNullOrEmpty(functionName))
			{
				errorMessage = "Fout in functie '" + functionName + "()': " + errorMessage;
			}
			
			// Policy
			if (policyType == PolicyType.NotifyPolicy)
			{
				// Bericht naar user
				string notifyMessage = string.Empty;
		
				// Get exception message
				string exMessage = ex.Message;
				// The dialog text uses the outer and inner messages without stack traces; the full
				// text is still logged below with showMessageBox false, so no second dialog
				// appears.
				if (ex.InnerException != null)
				{
					exMessage	= exMessage	+ System.Environment.NewLine + System.Environment.NewLine
												+ ex.InnerException.Message;
				}
				// Default warning
				notifyMessage = exMessage;

				// Check of het een foreign key constraint is
				if (exMessage.IndexOf("FK_") !=  -1)
				{
					// A message containing "FK_" is taken as a foreign-key failure and replaced by
					// a generic Dutch explanation that points the user to the log.
					notifyMessage =	 "Eén of meerdere bewerkingen konden niet worden voltooid." + System.Environment.NewLine
									+ "Indien u gegevens probeerde te verwijderen is het mogelijk dat een van de te verwijderen gegevens gekoppeld is aan andere gegevens. Daardoor kunnen deze gegevens niet worden verwijderd." + System.Environment.NewLine + System.Environment.NewLine
									+ "Zie het logboek (menu Help) voor de exacte foutmelding";
				}
				
				// Toon user melding	
				MessageBox.Show(	notifyMessage, 
									_GetAppName() + " foutmelding", 
									MessageBoxButtons.OK,
									MessageBoxIcon.Error);
			}

			// Log
			_LogMessage(errorMessage, stackTrace, false);
		}


        /// <summary>
        /// Handles an error
        /// </summary>
        /// <param name="ex">Exception raised</param>
        /// <param name="policyType">Defines what sort of action is taken</param>
        public static void HandleError(Exception ex, PolicyType policyType)
        {
            // Passes string.Empty so no function name prefix is added.
            Log.HandleError(ex, policyType, string.Empty);
        }

        /// <summary>
        /// Logs without a dialog; same path as TraceMessage.
        /// </summary>
        public static void LogMessage(string logMessage)
        {
            Cursor.Current = Cursors.Default;

            _LogMessage(logMessage, false);
        }

        public static DialogResult AskQuestion(string question)
        {
            Cursor.Current = Cursors.Default;
            // Returns DialogResult.Yes or No; the title is the entry assembly name plus " vraag".
            return MessageBox.Show(question, _GetAppName() + " vraag", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
        }

        public static DialogResult AskQuestionWithYesNoCancel(string question)
        {
            Cursor.Current = Cursors.Default;
            return MessageBox.Show(question, _GetAppName() + " vraag", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
        }

        public static DialogResult ShowWarning(string boodschap)
        {
            Cursor.Current = Cursors.Default;
            return MessageBox.Show(boodschap, _GetAppName() + " informatie", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

		/// <summary>
		/// With showMessageBox true the message is first stored and then shown in an information
		/// dialog.
		/// </summary>
		public static void LogMessage(string logMessage, bool showMessageBox)
		{
			Cursor.Current = Cursors.Default;
			_LogMessage(logMessage, showMessageBox);
		}

		public static void TraceMessage(string traceMessage)
		{
			Cursor.Current = Cursors.Default;
			_LogMessage(traceMessage, false);
		}

        /// <summary>
        /// Trims the log named by _BepaalLogFile. Failures outside the inner try, such as a missing
        /// file throwing on Length, are swallowed without any message.
        /// </summary>
        public static void ShrinkLogFile()
        {
            try
            {
                string logFile = _BepaalLogFile();
                FileInfo fileinfo = new FileInfo(logFile);
                // Length is in bytes, so the file is only touched above 2,097,152 bytes.
                if (fileinfo.Length > ValnoNia.Log.maxLogFileSize)
                {
                    // Read file
                    try
                    {
                        // Reads line by line and re-appends each with AppendLine, so every line
                        // ends in Environment.NewLine in the buffer.
                        StreamReader sr = new StreamReader(logFile);
                        StringBuilder sbContents = new StringBuilder();
                        string line = sr.ReadLine();
                        while (line != null)
                        {
                            sbContents.AppendLine(line);
                            line = sr.ReadLine();
                        }
                        sr.Close();

                        // Remove changes the builder in place, dropping characters from the start
                        // to keep the newest tail. Example: a 3,000,000-byte file removes
                        // 3,000,000 − 1,048,576 = 1,951,424 characters.
                        sbContents.Remove(0, (int)fileinfo.Length - ValnoNia.Log.maxLogFileSize / 2);

                        // Overwrites the original file with the kept text as it is.
                        StreamWriter sw = new StreamWriter(logFile);
                        sw.Write(sbContents.ToString());
                        sw.Close();
                    }
                    catch
                    {
                        // Any failure while reading, trimming or writing is logged and shown in an
                        // information dialog.
                        _LogMessage("Fout tijdens verkleinen log bestand", true);
                    }
                }

            }
            catch
            {
            }
        }
       
        #endregion

        #region Private Methods
        /// <summary>
        /// Stores message and stack trace as one text joined by " -&gt; ".
        /// </summary>
        private static void _LogMessage(string errorMessage, string stackTrace, bool showMessageBox)
		{
			_WriteMessageToDb(errorMessage + " -> " + stackTrace);

			if (showMessageBox == true)
			{
				MessageBox.Show(errorMessage, _GetAppName() + " melding", MessageBoxButtons.OK, MessageBoxIcon.Information);
			}
		}

		private static void _LogMessage(string logMessage, bool showMessageBox)
		{
			_WriteMessageToDb(logMessage);
			if (showMessageBox == true)
			{
				MessageBox.Show(logMessage, _GetAppName() + " melding", MessageBoxButtons.OK, MessageBoxIcon.Information);
			}
		}

		private static void _TraceMessage(string traceMessage)
		{
			_WriteMessageToDb(traceMessage);
		}


		/// <summary>
		/// Inserts into the database, and only when dbEL has been set.
		/// </summary>
		private static void _WriteMessageToDb(string message)
		{
            if (Log.dbEL != null)
                Log.InsertToDb(message);
		}

        private static void _AddRowToDataTable(string message, string extraInfo, ref DataSet dataSet)
        {
            
            if (extraInfo == null || extraInfo == string.Empty)
                extraInfo = "-";

            dataSet.Tables["tLog"].Rows.Add(new object[] {DateTime.Now, message, extraInfo});

        }

		private static string _BepaalLogFile()
		{
			try
			{
                // The name is the entry assembly name plus "_messages.txt" in the folder from
                // _AppPath; any exception gives an empty string.
                return System.IO.Path.Combine(ValnoNia.Log._AppPath(), ValnoNia.Log._GetAppName() + "_messages.txt");
			}
			catch
			{
				return string.Empty;
			}
		}

		private static string _BepaalAlternatieveLogFile()
		{
            return System.IO.Path.Combine(ValnoNia.Log._AppPath(), ValnoNia.Log._GetAppName() + System.IO.Path.GetRandomFileName() + ".txt");
		}

		private static string _AppPath()
		{            
			string appPath = "";
			// A null or empty LogFile both fall back to the executable path.
			if ( _LogFile == null )
			{
				appPath = Application.ExecutablePath;
			}
			else
			{
				if ( _LogFile.Length == 0 )
				{
					appPath = Application.ExecutablePath;
				}
				else
				{
					appPath = _LogFile;
				}
			}

			// Cuts at the last directory separator: "C:\App\x.exe" becomes "C:\App". When pos is 0
			// or -1, the path is returned unchanged.
			int pos = appPath.LastIndexOf(System.IO.Path.DirectorySeparatorChar);
			if ( pos > 0 )
			{
				appPath = appPath.Substring(0, pos);
			}

			return appPath;
		}

		private static string _GetAppName()
		{
            try
            {                
                // Any failure, for example when there is no entry assembly, yields an empty
                // string, so dialog titles start with a space.
                return System.Reflection.Assembly.GetEntryAssembly().GetName().Name;
            }
            catch
            {                

            }
                return string.Empty;
		}


        /*****************Insert data to database*********************/
        private static int InsertToDb(string message)
        {
            int rows = 0;

            try
            {
                // Get Windows username & machine name
                string login = string.Empty;
                string pcName = string.Empty;

                login = WindowsIdentity.GetCurrent().Name;
                pcName = System.Environment.MachineName;


                string cmdText = "ApplicatieErrorLogInsert";
                
                DbCommand dbCommand = dbEL.GetStoredProcCommand(cmdText);             
                dbEL.AddInParameter(dbCommand, "@DatumTijd", DbType.DateTime, System.DateTime.Now);
                dbEL.AddInParameter(dbCommand, "@PCnaam", DbType.String, pcName);
                dbEL.AddInParameter(dbCommand, "@WindowsGebruiker", DbType.String,login);
                dbEL.AddInParameter(dbCommand, "@Omschrijving", DbType.String,message);
           
                // rows holds the affected-row count reported for the procedure call; it stays 0 if
                // anything before this throws.
                rows = dbEL.ExecuteNonQuery(dbCommand);                    
            }
            catch
            {
                // Exceptions are swallowed so that logging never throws into the caller.
            }

            return rows;

        }

        #endregion

        #endregion

    }
	#endregion
} 
