/*
 * An empty view model base with observable property notification.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace TalvaTor.Studio.ViewModels;

public class ViewModelBase : ObservableObject
{
}
