/*
 * Source kinds the recorder module distinguishes: Excel, CSV, SQL or email.
 */
namespace TalvaTor.Studio.Modules.Recorder.Models;

public enum DataSourceKind
{
    Excel,
    Csv,
    Sql,
    Email
}
