/*
 * Kinds of data source a bot configuration can name, including none.
 */
namespace TalvaTor.Studio.Modules.Config.Models;

public enum DataSourceType
{
    None,
    Excel,
    Csv,
    Sqlite,
    PostgreSQL,
    Assets,
    Text
}
