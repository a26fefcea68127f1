/*
 * Builds a Simple MAPI message from a subject, a body and a recipient list, and hands it to
 * MAPISendMail, which opens the compose window of the default mail program. ShowDialog starts a
 * background STA thread that runs SendMail. SendMail copies the recipients into one unmanaged
 * block, calls the API, logs any result other than success or user cancel, and frees the block in
 * a finally. The caller gets no result back, because failures go only to the log.
 */
namespace torneTec.SessionManagerGUI.BakerMapiMail
{
  using System;
  using System.Collections.ObjectModel;
  using System.Runtime.InteropServices;
  using System.Threading;
  using torneTec.SessionManagerGUI.UserMessages;

  /// <summary>
  /// A mail that is handed to the default mail program through Windows' Simple MAPI, which shows it to the user.
  /// </summary>
  public class MapiMailMessage
  {
    /// <summary>
    /// Kind of a recipient, as Simple MAPI numbers them.
    /// </summary>
    public enum RecipientType
    {
      /// <summary>
      /// The values are the MAPI recipient classes; class 0, the originator, has no member here.
      /// </summary>
      To = 1,
      CC = 2,
      BCC = 3
    }

    public MapiMailMessage()
    {
      this.Recipients = new RecipientCollection();
    }

    public string Subject { get; set; }

    public string Body { get; set; }

    public RecipientCollection Recipients { get; private set; }

    /// <summary>
    /// Opens the mail dialog of the default mail program. Simple MAPI needs a single threaded apartment, so the
    /// mail is sent from a thread of its own.
    /// </summary>
    public void ShowDialog()
    {
      Thread thread = new Thread(this.SendMail);
      // A background thread does not keep the process alive, so the application can exit while
      // this thread still waits in MAPISendMail.
      thread.IsBackground = true;
      // This must come before Start, because SetApartmentState throws once the thread is running.
      thread.SetApartmentState(ApartmentState.STA);
      thread.Start();
    }

    private void SendMail()
    {
      MAPIHelperInterop.MapiMessage message = new MAPIHelperInterop.MapiMessage();
      message.Subject = this.Subject;
      message.NoteText = this.Body;
      message.RecipientCount = this.Recipients.Count;
      // RecipientCount and the block are filled from the same collection; with no recipients the
      // pointer is zero.
      message.Recipients = this.AllocateRecipients();
      try
      {
        // No session handle and no parent window are passed. MAPI_LOGON_UI lets MAPI ask for a
        // logon if one is needed, and MAPI_DIALOG shows the message so the user can edit and send
        // it. The call blocks this thread until that window closes.
        int result = MAPIHelperInterop.MAPISendMail(IntPtr.Zero, IntPtr.Zero, message, MAPIHelperInterop.MAPI_LOGON_UI | MAPIHelperInterop.MAPI_DIALOG, 0);
        // 0 means success and 1 means the user cancelled, so only higher codes are logged.
        if (result > MAPIHelperInterop.MAPI_USER_ABORT)
        {
          MessageHandler.GetInstance().WriteToLog(string.Format("Sending the mail through MAPI failed with error {0}.", result), true);
        }
      }
      catch (Exception ex)
      {
        MessageHandler.GetInstance().WriteExceptionToLog("Sending the mail through MAPI failed.", ex, true);
      }
      finally
      {
        // This runs after an exception too, so the unmanaged recipient memory is released whatever
        // MAPISendMail did.
        this.FreeRecipients(message.Recipients);
      }
    }

    private IntPtr AllocateRecipients()
    {
      // No block is allocated for an empty list, and FreeRecipients then skips the zero pointer.
      if (this.Recipients.Count == 0)
      {
        return IntPtr.Zero;
      }
      int size = Marshal.SizeOf(typeof(MAPIHelperInterop.MapiRecipDesc));
      // This is one contiguous array of structures, as the recipient pointer of the message
      // expects; for three recipients it holds three structures, the second starting at block +
      // size.
      IntPtr block = Marshal.AllocHGlobal(this.Recipients.Count * size);
      for (int i = 0; i < this.Recipients.Count; i++)
      {
        // fDeleteOld is false because the fresh block holds no earlier structures to free. The
        // marshaler makes ANSI copies of the structure's strings, and DestroyStructure releases
        // them later.
        Marshal.StructureToPtr(this.Recipients[i].GetInteropRepresentation(), block + i * size, false);
      }
      return block;
    }

    private void FreeRecipients(IntPtr block)
    {
      if (block == IntPtr.Zero)
      {
        return;
      }
      int size = Marshal.SizeOf(typeof(MAPIHelperInterop.MapiRecipDesc));
      for (int i = 0; i < this.Recipients.Count; i++)
      {
        // This releases the strings each structure points to, which FreeHGlobal alone would leak.
        // It assumes Recipients still has the count it had when AllocateRecipients filled the
        // block.
        Marshal.DestroyStructure(block + i * size, typeof(MAPIHelperInterop.MapiRecipDesc));
      }
      Marshal.FreeHGlobal(block);
    }

    /// <summary>
    /// The recipients of a mail.
    /// </summary>
    public class RecipientCollection : Collection<Recipient>
    {
      /// <summary>
      /// Passes the address to the Recipient constructor and adds the result.
      /// </summary>
      public void Add(string address)
      {
        this.Add(new Recipient(address));
      }
    }

    /// <summary>
    /// Declarations of Simple MAPI (mapi32.dll).
    /// </summary>
    internal class MAPIHelperInterop
    {
      internal const int MAPI_LOGON_UI = 0x1;
      internal const int MAPI_DIALOG = 0x8;
      internal const int MAPI_USER_ABORT = 1;

      /// <summary>
      /// Field order and types follow the MapiMessage structure that mapi32.dll reads, with
      /// sequential layout and ANSI strings.
      /// </summary>
      [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
      internal class MapiMessage
      {
        public int Reserved;
        public string Subject;
        public string NoteText;
        public string MessageType;
        public string DateReceived;
        public string ConversationID;
        public int Flags;
        public IntPtr Originator;
        public int RecipientCount;
        public IntPtr Recipients;
        public int FileCount;
        public IntPtr Files;
      }

      /// <summary>
      /// Field order and types follow MapiRecipDesc as mapi32.dll reads it; RecipientClass takes
      /// the RecipientType values.
      /// </summary>
      [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
      internal class MapiRecipDesc
      {
        public int Reserved;
        public int RecipientClass;
        public string Name;
        public string Address;
        public int eIDSize;
        public IntPtr EntryID;
      }

      /// <summary>
      /// This is the ANSI Simple MAPI entry point; the MapiMessage class is marshaled as a pointer
      /// to the structure.
      /// </summary>
      [DllImport("mapi32.dll", CharSet = CharSet.Ansi)]
      internal static extern int MAPISendMail(IntPtr session, IntPtr hwnd, MapiMessage message, int flags, int reserved);
    }
  }
}
