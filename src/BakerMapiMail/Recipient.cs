namespace torneTec.SessionManagerGUI.BakerMapiMail
{
  using System;

  /// <summary>
  /// Wraps one mail recipient; GetInteropRepresentation converts it to the MAPI recipient
  /// structure.
  /// </summary>
  public class Recipient
  {
    // address
    public string Address = null;
    // display name
    public string DisplayName = null;
    // recipient type
    public MapiMailMessage.RecipientType RecipientType = MapiMailMessage.RecipientType.To;

    /// <summary>
    /// Creates new Recipient object.
    /// </summary>
    /// <param name="address">Email address of the recipient.</param>
    public Recipient(string address)
    {
      this.Address = address;
    }
    /// <summary>
    /// Creates new Recipient object.
    /// </summary>
    /// <param name="address">Email address of the recipient.</param>
    /// <param name="displayName">Display name of the recipient.</param>
    public Recipient(string address, string displayName)
    {
      this.Address = address;
      this.DisplayName = displayName;
    }
    /// <summary>
    /// Creates new Recipient object.
    /// </summary>
    /// <param name="address">Email address of the recipient.</param>
    /// <param name="recipientType">Type of the recipient (To, Cc, Bcc).</param>
    public Recipient(string address, MapiMailMessage.RecipientType recipientType)
    {
      this.Address = address;
      this.RecipientType = recipientType;
    }
    /// <summary>
    /// Creates new Recipient object.
    /// </summary>
    /// <param name="address">Email address of the recipient.</param>
    /// <param name="displayName">Display name of the recipient.</param>
    /// <param name="recipientType">Type of the recipient (To, Cc, Bcc).</param>
    public Recipient(string address, string displayName, MapiMailMessage.RecipientType recipientType)
    {
      this.Address = address;
      this.DisplayName = displayName;
      this.RecipientType = recipientType;
    }

    #region MapiMailMessage Internal Methods

    internal MapiMailMessage.MAPIHelperInterop.MapiRecipDesc GetInteropRepresentation()
    {
      MapiMailMessage.MAPIHelperInterop.MapiRecipDesc interopRecipient = new MapiMailMessage.MAPIHelperInterop.MapiRecipDesc();
      // Without a display name, the address goes into Name and the Address field stays unset. With
      // one, the display name is shown and the address is passed separately.
      if (this.DisplayName == null)
        interopRecipient.Name = this.Address;
      else
      {
        interopRecipient.Name = this.DisplayName;
        interopRecipient.Address = this.Address;
      }
      // The enum's underlying integer is passed straight through, so the RecipientType values must
      // equal the recipient class numbers MAPI expects.
      interopRecipient.RecipientClass = (int)this.RecipientType;
      return interopRecipient;
    }

    #endregion
  }
}
