/*
 * Lists the three studio tabs: web bot, data mining and map editing.
 */
namespace TalvaTor.Studio.ViewModels;

public enum StudioTab
{
    WebBot,
    DataMining,
    MapEdit
}
