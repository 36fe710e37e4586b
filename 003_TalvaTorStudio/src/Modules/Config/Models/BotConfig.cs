/*
 * Holds the settings of one bot: its input source, the script file to run, the output target,
 * error handling, parameters and notification addresses and texts. BotParameter pairs a parameter
 * name with a stored value and the environment it belongs to. Both classes are plain data with
 * defaults and contain no logic.
 */
using System;
using System.Collections.Generic;

namespace TalvaTor.Studio.Modules.Config.Models;

public class BotConfig
{
    /// <summary>
    /// Each new instance gets a fresh GUID string, so configs created before saving already have
    /// distinct Ids.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string Name { get; set; } = string.Empty;

    public DataSourceType SourceType { get; set; }
    public string Url { get; set; } = string.Empty;
    public string FilePath { get; set; } = string.Empty;
    public string SheetName { get; set; } = string.Empty;
    /// <summary>
    /// The default separator is a semicolon, not a comma.
    /// </summary>
    public string Separator { get; set; } = ";";
    public string ConnectionString { get; set; } = string.Empty;
    public string TableName { get; set; } = string.Empty;

    public string BotFilePath { get; set; } = string.Empty;

    public string SessionId { get; set; } = string.Empty;
    public string SelectedAiKeyId { get; set; } = string.Empty;

    public OutputTargetType OutputTarget { get; set; }
    public string OutputFilePath { get; set; } = string.Empty;
    public string OutputSheetName { get; set; } = string.Empty;

    public bool EnableScreenshots { get; set; }
    /// <summary>
    /// Starts as an empty list, so a newly created config never has null Parameters.
    /// </summary>
    public List<BotParameter> Parameters { get; set; } = [];
    public string DownloadFolder { get; set; } = string.Empty;
    public OnErrorBehavior OnErrorBehavior { get; set; }
    /// <summary>
    /// Defaults to 3, independent of whichever OnErrorBehavior is chosen.
    /// </summary>
    public int OnErrorRetryCount { get; set; } = 3;

    public bool NotifyOnStart { get; set; }
    public string NotifyWebhookUrl { get; set; } = string.Empty;
    public string NotifyStartEmailTo { get; set; } = string.Empty;
    public string NotifyStartEmailSubject { get; set; } = string.Empty;
    public string NotifyStartEmailBody { get; set; } = string.Empty;
    public string NotifyErrorEmailTo { get; set; } = string.Empty;
    public string NotifyErrorEmailSubject { get; set; } = string.Empty;
    public string NotifyErrorEmailBody { get; set; } = string.Empty;
    public string NotifySuccessEmailTo { get; set; } = string.Empty;
    public string NotifySuccessEmailSubject { get; set; } = string.Empty;
    public string NotifySuccessEmailBody { get; set; } = string.Empty;
    public string NotifyEmailTo { get; set; } = string.Empty;
    public string NotifyEmailSubject { get; set; } = string.Empty;
    public string NotifyEmailBody { get; set; } = string.Empty;

    public bool NotifyOnSuccess { get; set; }
    public bool NotifyOnError { get; set; }

    /// <summary>
    /// Both timestamps take the UTC time of construction; nothing in this class changes UpdatedAt
    /// when a property is set.
    /// </summary>
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
    public bool IsRemoved { get; set; }
}

public class BotParameter
{
    public string Name { get; set; } = string.Empty;
    /// <summary>
    /// A plain string; nothing in this class encrypts or decrypts it.
    /// </summary>
    public string EncryptedValue { get; set; } = string.Empty;
    /// <summary>
    /// A parameter applies to production unless another environment is set.
    /// </summary>
    public BotEnvironment Env { get; set; } = BotEnvironment.Prod;
}
