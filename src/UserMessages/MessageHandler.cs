using System;
using System.Windows;
using System.Diagnostics;

using torneTec.SessionManager.Logging;

using torneTec.SessionManagerInterfaces;

namespace torneTec.SessionManagerGUI.UserMessages
{
    /// <summary>
    /// Implementing a singleton for the MessageHandler.
    /// </summary>
    public class MessageHandler
    {
        #region Attributes
        private static MessageHandler instance;
        private ILogging logger;
        #endregion

        #region Methods
        /// <summary>
        /// Gets the instance of the MessageHandler.
        /// </summary>
        /// <remarks>
        /// <para>
        /// The MessageHandler will be intantiated the first time when this method is called.
        /// </para>
        /// </remarks>
        /// <returns>The MessageHandler.</returns>
        public static MessageHandler GetInstance()
        {
            // The instance is created on the first call, and later calls return the same one. The
            // constructor is public, so separate instances are still possible.
            if (instance == null)
            {
                instance = new MessageHandler();                
            }
           
            return instance;
        }
        #endregion

        #region Properties
        private string EventSourceName
        {
            get 
            {
                return Properties.Resources.EventSourceName;
            }
        }

        private string LogName
        {
            get
            {
                return Properties.Resources.LogName;
            }
        }
        #endregion

        #region Constructors
        /// <summary>
        /// The constructor of a MessageHandler instance.
        /// </summary>
        public MessageHandler()
        {        
            logger = LogItemServer.GetInstance();            
        }
        #endregion

        #region Methods
        /// <summary>
        /// Logs an exception.
        /// </summary>
        /// <remarks>
        /// <para>
        /// Writes an exception with all available information (message, stack trace, inner exception etc.) and a 
        /// notification if it was an error or not to the logfile.
        /// </para>
        /// </remarks>
        /// <param name="message">The message.</param>
        /// <param name="ex">The occured exception.</param>
        /// <param name="error">true: the exception is severe and must be logged; false: the exception is not severe and only an information.</param>
        public void WriteExceptionToLog(string message, Exception ex, bool error)
        {
            // ILogging takes the severity flag first, which is the opposite of the order of this
            // method's parameters.
            logger.LogException(error, message, ex);
        }
        /// <summary>
        /// Writes a message to the logfile.
        /// </summary>
        /// <param name="message">The message which will be written to the log.</param>
        /// <param name="error">Indicates whether the message describes an error. Error and <c>message</c> information will help debugging.</param>
        public void WriteToLog(string message, bool error = false)
        {
            // error true goes to LogError; the default false goes to LogInfo.
            if (error)
                logger.LogError(message);
            else
                logger.LogInfo(message);
        }

        // Do not combine message with popup - message is retrieved from a language Resource file and a method should more generically accept
        // any message from any file!
        /// <summary>
        /// Writes a message to the logfile and displays it using a messagebox.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <param name="caption">The caption.</param>
        /// <param name="msgBoxBtn">The MessageBoxButton.</param>
        /// <param name="icon">The MessageBoxImage.</param>
        /// <param name="error">Indicates if the message is an error.</param>
        /// <returns>The userfeedback.</returns>
        public MessageBoxResult WriteToLogAndDisplay(string message, string caption, MessageBoxButton msgBoxBtn, MessageBoxImage icon, bool error = false)
        {

            // The box blocks until the user answers, and only then is the message logged, with the
            // chosen button as text (for example "OK" or "Yes"). If Show throws, nothing is
            // logged. The error flag only affects the log entry, never the icon.
            MessageBoxResult result = MessageBox.Show(message, caption, msgBoxBtn, icon);
            logger.LogUserResponse(message, error, result.ToString());
            return result;
        }
        #endregion        
                    
        internal void ShowTrace()
        {
            // UseShellExecute opens the log file with the program associated with its file type.
            // Without it, the path would be started as an executable. Exceptions from
            // Process.Start are not caught here.
            Process.Start(new ProcessStartInfo(logger.LogFilePath) { UseShellExecute = true });
        }
        
    }
}
