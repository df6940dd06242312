/*
 * Shared base giving view models ObservableObject property-change notification.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace BelvaDor.ViewModels;

public abstract class ViewModelBase : ObservableObject;
