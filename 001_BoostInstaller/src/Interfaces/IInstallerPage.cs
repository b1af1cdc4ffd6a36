/*
 * Contract each wizard page implements: validity, change notification, navigation hooks.
 */
using System;

namespace Boost.Installer.Interfaces
{
    public interface IInstallerPage
    {
        event EventHandler? ValidationChanged;
        bool Validate();
        void OnNavigatedTo();
        void OnNavigatedFrom();
    }
}
