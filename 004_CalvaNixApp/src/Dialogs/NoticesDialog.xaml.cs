using System;
using System.IO;
using System.Windows;

namespace CalvaNix.App.Dialogs;

/// <summary>
/// Shows THIRD-PARTY-NOTICES.txt from beside the exe. When the file is missing the dialog says so
/// and lists the components rather than showing an empty box.
/// </summary>
public partial class NoticesDialog : Window
{
    public NoticesDialog()
    {
        InitializeComponent();

        string path = Path.Combine(AppContext.BaseDirectory, "THIRD-PARTY-NOTICES.txt");
        // Read at construction, so a file added while the dialog is open is not picked up.
        if (File.Exists(path))
        {
            Lead.Text = "BugOut Backup ships with the open-source components below. This is THIRD-PARTY-NOTICES.txt from the app folder.";
            Text.Text = File.ReadAllText(path);
            return;
        }

        // The fallback text lists the components by hand and has to be updated when the set of
        // bundled components changes.
        Lead.Text = "THIRD-PARTY-NOTICES.txt is not beside the exe in this build. The release installer ships it; the components are " +
                    "restic (BSD-2-Clause), SSH.NET, FluentFTP, MySqlConnector, CommunityToolkit.Mvvm, TaskScheduler and the Microsoft.Extensions libraries (MIT), " +
                    "DiffPlex (Apache-2.0) and the EFF short word list (CC BY 3.0).";
        Text.Text = string.Empty;
    }
}
