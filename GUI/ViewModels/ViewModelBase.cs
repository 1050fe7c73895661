/*
 * Common base for view models; deriving from ReactiveObject lets subclasses raise property changes
 * with RaiseAndSetIfChanged.
 */
using WelmeDor;
using WelmeDor.Exceptions;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using DynamicData;
using GUI.Models;
using NLog;
using ReactiveUI;
using System.Reactive;
using System.Reactive.Concurrency;

namespace GUI.ViewModels;

public class ViewModelBase : ReactiveObject
{
    public ViewModelBase()
    {
    }
}
