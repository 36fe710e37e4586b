namespace TalvaTor.Studio.Modules.Recorder.Models;

/// <summary>
/// One input feed for a bot; which fields matter depends on Kind, the rest keep their defaults.
/// </summary>
public class DataSourceDefinition
{
    public string Name { get; set; } = "";               // logical name: "clientes", "produtos"
    public DataSourceKind Kind { get; set; }
    public string PathOrConnection { get; set; } = "";    // CSV/Excel file, SQL connection string, or IMAP host
    public string SheetOrQuery { get; set; } = "";        // ExcelSheet or SqlSelect
    public string Separator { get; set; } = ";";          // Csv only
    public List<string> Columns { get; set; } = new();    // parsed column list
    /// <summary>
    /// When false, row 1 is read as data and Columns must come from elsewhere.
    /// </summary>
    public bool HasHeaderRow { get; set; } = true;        // Csv/Excel: is row 1 a header, or first data row?
    public bool IsPrimary { get; set; }

    // Email fields
    public string EmailHost { get; set; } = "";
    /// <summary>
    /// Default 993 pairs with EmailUseSsl true; turning SSL off does not change the port.
    /// </summary>
    public int    EmailPort { get; set; } = 993;
    public bool   EmailUseSsl { get; set; } = true;
    public string EmailUser { get; set; } = "";
    /// <summary>
    /// Held as plain text in this model and serialized with it.
    /// </summary>
    public string EmailPassword { get; set; } = "";
    public string EmailFolder { get; set; } = "INBOX";
    public string EmailFilterFrom { get; set; } = "";
    public string EmailFilterSubject { get; set; } = "";
    public string EmailFilterBody { get; set; } = "";
    public bool   EmailUnseenOnly { get; set; }
    public bool   EmailHasAttachmentOnly { get; set; }
    public string EmailAttachmentExt { get; set; } = "";
    /// <summary>
    /// Upper bound on messages fetched; defaults to 50.
    /// </summary>
    public int    EmailMaxResults { get; set; } = 50;
    public bool   EmailMarkAsRead { get; set; }
}
