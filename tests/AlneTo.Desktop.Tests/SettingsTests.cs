using Xunit;

namespace AlneTo.Desktop.Tests;

public sealed class SettingsTests
{
    [Fact]
    public void AddedUserIsStoredAndTheSameEmailIsRefused()
    {
        var settings = TestApp.Start().Settings;
        Assert.Equal(["admin@alneto.local", "operator@alneto.local"], settings.Users.Select(user => user.Email).Order());
        Assert.False(settings.AddUserCommand.CanExecute(null));

        settings.FullName = "Ayse Yilmaz";
        settings.Email = " Ayse@AlneTo.Local ";
        settings.AddUserCommand.Execute(null);

        var added = Assert.Single(settings.Users, user => user.FullName == "Ayse Yilmaz");
        Assert.Equal("ayse@alneto.local", added.Email);
        Assert.Equal("central:ayse@alneto.local", added.ExternalUserId);
        Assert.Equal("Operator", added.Role);

        settings.FullName = "Ayse Baska";
        settings.Email = "ayse@alneto.local";
        settings.AddUserCommand.Execute(null);

        Assert.Equal(3, settings.Users.Count);
        Assert.Contains("eklenmedi", settings.Feedback);
    }

    [Fact]
    public void PassiveUserIsShownAndSyncStampsOnlyActiveUsers()
    {
        var settings = TestApp.Start().Settings;
        Assert.False(settings.SetUserStatusCommand.CanExecute(null));
        Assert.False(settings.SyncDirectoryCommand.CanExecute(null));

        settings.SelectedUser = settings.Users.Single(user => user.Email == "operator@alneto.local");
        settings.SelectedStatus = "Pasif";
        settings.SetUserStatusCommand.Execute(null);

        Assert.Equal("Pasif", settings.Users.Single(user => user.Email == "operator@alneto.local").Status);

        settings.DirectoryEndpoint = "ldap://127.0.0.1";
        settings.SyncDirectoryCommand.Execute(null);

        Assert.Contains("1 aktif", settings.Feedback);
        Assert.NotNull(settings.Users.Single(user => user.Status == "Aktif").LastSyncAt);
        Assert.Null(settings.Users.Single(user => user.Status == "Pasif").LastSyncAt);
    }
}
