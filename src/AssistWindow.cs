/*
 * A WPF window loads the directory when it is constructed, filters entries by search text, and
 * adds or removes entries. Each edit builds a new list and saves it. Only after Save succeeds does
 * the edit replace the in-memory list and re-render, so the list shown matches the file. If
 * loading fails, the loaded flag stays false and search, add and remove do nothing, so a later
 * Save cannot replace an unreadable file with an empty list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace CalnoVik;

public partial class AssistWindow : Window
{
    private readonly AssistDirectory directory = new();
    private List<AssistComputer> computers = [];
    /// <summary>
    /// False until Load succeeds; every handler checks it before touching the list.
    /// </summary>
    private bool loaded;

    public AssistWindow()
    {
        InitializeComponent();
        ComputerName.Text = Environment.MachineName;
        // The list is rendered only after a successful load; on failure the existing file is left
        // untouched.
        try { computers = directory.Load(); loaded = true; Render(); }
        catch { Notice.Text = "Saved directory could not be read. Editing is disabled to protect existing entries."; }
    }

    private void Render()
    {
        var query = Search.Text.Trim();
        // An empty query matches every entry, because Contains("") is true. For example, "lab"
        // matches the name "Lab-PC" or the group "LAB", because the comparison ignores case.
        var shown = computers.Where(c => c.Name.Contains(query, StringComparison.OrdinalIgnoreCase) || c.Group.Contains(query, StringComparison.OrdinalIgnoreCase)).ToList();
        Computers.ItemsSource = shown;
        Count.Text = $"{shown.Count} of {computers.Count} planning entries · No enrolled computers in this preview";
    }

    private void SearchChanged(object sender, TextChangedEventArgs e) { if (loaded) Render(); }

    private void AddComputer(object sender, RoutedEventArgs e)
    {
        if (!loaded) return;
        try
        {
            var item = AssistDirectory.Create(ComputerName.Text, GroupName.Text);
            // The check runs on the trimmed name and the resolved group. For example, "pc1" with a
            // blank group clashes with an existing "PC1" in "My computers".
            if (computers.Any(c => c.Name.Equals(item.Name, StringComparison.OrdinalIgnoreCase) && c.Group.Equals(item.Group, StringComparison.OrdinalIgnoreCase)))
                throw new InvalidOperationException("That computer name already exists in this group.");
            var next = computers.Append(item).ToList();
            directory.Save(next);
            computers = next;
            Render();
            Notice.Text = "Planning entry saved on this Windows account. No agent was installed or connection opened.";
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
        {
            Notice.Text = ex.Message;
        }
        catch
        {
            Notice.Text = "Could not save the directory. Existing entries were not changed.";
        }
    }

    private void RemoveComputer(object sender, RoutedEventArgs e)
    {
        // This also covers the case where nothing is selected.
        if (!loaded || Computers.SelectedItem is not AssistComputer item)
        {
            Notice.Text = "Select a planning entry first.";
            return;
        }

        if (MessageBox.Show($"Remove the local planning entry for {item.Name}? This does not uninstall or revoke any remote agent.",
            "Remove entry", MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;

        try
        {
            // Removal is by Id, so only that exact entry goes, even if another entry has the same
            // name.
            var next = computers.Where(c => c.Id != item.Id).ToList();
            directory.Save(next);
            computers = next;
            Render();
            Notice.Text = "Local planning entry removed.";
        }
        catch
        {
            Notice.Text = "Could not save the change. Entry retained.";
        }
    }
}
