using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using Microsoft.Data.Sqlite;
using AlneTo.Desktop.Infrastructure;
using AlneTo.Desktop.Models;
using AlneTo.Desktop.Services;

namespace AlneTo.Desktop.ViewModels;

/// <summary>
/// View model for user management: the account list, the add-user form, status changes and the
/// directory sync.
/// </summary>
public sealed class SettingsViewModel : ObservableObject
{
    private readonly UserManagementService _userManagementService;
    private readonly RelayCommand _addUserCommand;
    private readonly RelayCommand _setUserStatusCommand;
    private readonly RelayCommand _syncDirectoryCommand;
    private UserAccountRecord? _selectedUser;
    private string _fullName = string.Empty;
    private string _email = string.Empty;
    private string _role;
    private string _selectedStatus;
    private string _directoryEndpoint = string.Empty;
    private string _feedback = "Hazir";

    public SettingsViewModel(UserManagementService userManagementService)
    {
        _userManagementService = userManagementService;
        Users = new ObservableCollection<UserAccountRecord>();
        Roles = userManagementService.Roles;
        Statuses = userManagementService.Statuses;
        _role = Roles[0];
        _selectedStatus = Statuses[0];
        _addUserCommand = new RelayCommand(AddUser, CanAddUser);
        _setUserStatusCommand = new RelayCommand(SetUserStatus, CanSetUserStatus);
        _syncDirectoryCommand = new RelayCommand(SyncDirectory, CanSyncDirectory);
        LoadUsers();
    }

    public ObservableCollection<UserAccountRecord> Users { get; }
    public IReadOnlyList<string> Roles { get; }
    public IReadOnlyList<string> Statuses { get; }
    public ICommand AddUserCommand => _addUserCommand;
    public ICommand SetUserStatusCommand => _setUserStatusCommand;
    public ICommand SyncDirectoryCommand => _syncDirectoryCommand;

    public string FullName
    {
        get => _fullName;
        set
        {
            SetProperty(ref _fullName, value);
            _addUserCommand.RaiseCanExecuteChanged();
        }
    }

    public string Email
    {
        get => _email;
        set
        {
            SetProperty(ref _email, value);
            _addUserCommand.RaiseCanExecuteChanged();
        }
    }

    public string Role
    {
        get => _role;
        set => SetProperty(ref _role, value);
    }

    public UserAccountRecord? SelectedUser
    {
        get => _selectedUser;
        set
        {
            SetProperty(ref _selectedUser, value);
            _setUserStatusCommand.RaiseCanExecuteChanged();
        }
    }

    public string SelectedStatus
    {
        get => _selectedStatus;
        set => SetProperty(ref _selectedStatus, value);
    }

    public string DirectoryEndpoint
    {
        get => _directoryEndpoint;
        set
        {
            SetProperty(ref _directoryEndpoint, value);
            _syncDirectoryCommand.RaiseCanExecuteChanged();
        }
    }

    public string Feedback
    {
        get => _feedback;
        private set => SetProperty(ref _feedback, value);
    }

    private bool CanAddUser()
    {
        return !string.IsNullOrWhiteSpace(FullName) && !string.IsNullOrWhiteSpace(Email);
    }

    private bool CanSetUserStatus() => SelectedUser is not null;

    private bool CanSyncDirectory() => !string.IsNullOrWhiteSpace(DirectoryEndpoint);

    private void AddUser()
    {
        try
        {
            var user = _userManagementService.AddUser(FullName, Email, Role);
            LoadUsers();
            Feedback = $"{user.FullName} kullanicisi eklendi";
        }
        catch (SqliteException ex) when (ex.SqliteErrorCode == SQLitePCL.raw.SQLITE_CONSTRAINT)
        {
            // E-mail and ExternalUserId are UNIQUE, so the database itself refuses a second
            // account with the same address.
            Feedback = $"{Email.Trim()} adresi zaten kayitli, kullanici eklenmedi";
        }
    }

    private void SetUserStatus()
    {
        var user = SelectedUser!;
        _userManagementService.SetUserStatus(user.Id, SelectedStatus);
        LoadUsers();
        Feedback = $"{user.FullName} durumu {SelectedStatus} yapildi";
    }

    private void SyncDirectory()
    {
        var count = _userManagementService.MarkDirectorySync(DirectoryEndpoint);
        LoadUsers();
        Feedback = $"Dizin esitlendi: {count} aktif kullanici";
    }

    private void LoadUsers()
    {
        var selectedId = SelectedUser?.Id;
        Users.Clear();
        foreach (var user in _userManagementService.GetUsers())
        {
            Users.Add(user);
        }

        // The list holds new objects after a reload, so the selection is restored by Id.
        SelectedUser = Users.FirstOrDefault(item => item.Id == selectedId);
    }
}
