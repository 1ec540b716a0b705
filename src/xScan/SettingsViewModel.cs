/*
 * Lets the user build a list of favorite target folders from the folder trees of the cloud
 * service's rooms, and stores that list in the user settings. The first read of TeamRooms loads
 * the room list; choosing a CurrentTeamRoom loads that room's folders, which are turned into a
 * tree of ScanFolderEntry nodes linked by Parent. Adding a favorite walks that Parent chain to
 * build a slash-separated path, copies the folder and room ids, and saves all favorites as JSON.
 * The window can only be closed via CloseWindow while at least one favorite exists. Several
 * setters call RaiseCanExecuteChanged on command fields that are only created by their command
 * getters, so those getters must have been read first.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Newtonsoft.Json;
using xScan.Properties;

namespace xScan
{
    public class SettingsViewModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        private void RaisePropertyChanged(string propertyName)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }
        
        #region private properties
        bool _newFolderVisibility;

        bool _teamRoomVisibility;

        /// <summary>
        /// 150 shows the room column; GetRoomsExecute sets it to 0 when there is only one room or
        /// none, and GetFoldersExecute restores 150 when rooms exist.
        /// </summary>
        private int _columnWidth = 150;

        ScanFolderEntry _currentTeamRoom;

        ScanFolderEntry _selectedFolder;

        ScanFolderEntry _currentFavoriteFolder;

        private string _textCloseButton = Resources.TextCloseButtonSettings;

        ObservableCollection<ScanFolderEntry> _teamRooms;

        /// <summary>
        /// Holds only the top-level folders; deeper levels hang off each entry's Folders list.
        /// </summary>
        List<ScanFolderEntry> _foldersInTeamRoom;

        List<ScanFolderEntry> _favoriteFolders;

        private bool _isBusy = false;

        private DelegateCommand _addFolderFavoriteDelegateCommand = null;

        private DelegateCommand _closeWindowDelegateCommand = null;

        private DelegateCommand _getRoomsDelegateCommand = null;

        private DelegateCommand _removeFolderFavorite = null;
        #endregion private properties

        #region binding properties
        public bool NewFolderVisibility
        {
            get { return _newFolderVisibility; }
            set
            {
                _newFolderVisibility = value;
                RaisePropertyChanged("NewFolderVisibility");
            }
        }

        public bool TeamRoomVisibility
        {
            get { return _teamRoomVisibility; }
            set
            {
                _teamRoomVisibility = value;
                RaisePropertyChanged("TeamRoomVisibility");
            }
        }

        public int ColumnWidth
        {
            get { return _columnWidth; }
            set {
                _columnWidth = value;
                RaisePropertyChanged("ColumnWidth");
            }
        }

        public string TextCloseButton
        {
            get { return _textCloseButton; }
            set {
                _textCloseButton = value;
                RaisePropertyChanged("TextCloseButton");
            }
        }

        public ScanFolderEntry CurrentTeamRoom
        {
            get { return _currentTeamRoom; }
            set {
                // Re-selecting the same room returns early and does not reload its folders.
                if (_currentTeamRoom == value)
                    return;

                _currentTeamRoom = value;
                RaisePropertyChanged("CurrentTeamRoom");
                // Every new room selection starts a fresh folder load for that room, also when
                // GetRoomsExecute sets the room itself. The value must not be null, because its
                // RoomId is read.
                GetFoldersOfRoom(value.RoomId);
            }
        }

        public ScanFolderEntry SelectedFolder
        {
            get { return _selectedFolder; }
            set
            {
                _selectedFolder = value;
                RaisePropertyChanged("SelectedFolder");
                // Requires the AddFolderFavorite getter to have run, since that getter creates
                // this command field.
                _addFolderFavoriteDelegateCommand.RaiseCanExecuteChanged();
            }
        }

        public ScanFolderEntry CurrentFavoriteFolder
        {
            get { return _currentFavoriteFolder; }
            set
            {
                if (_currentFavoriteFolder == value)
                    return;

                _currentFavoriteFolder = value;
                RaisePropertyChanged("CurrentFavoriteFolder");
                // Requires the RemoveFolderFavorite getter to have run, since that getter creates
                // this command field.
                _removeFolderFavorite.RaiseCanExecuteChanged();
            }
        }

        public ObservableCollection<ScanFolderEntry> TeamRooms
        {
            get
            {
                // The empty list is assigned before the load starts. Because of this, the
                // TeamRooms.Add calls inside GetRoomsExecute do not start another load. Rooms are
                // added after the service call returns, and the collection reports each one to
                // the bound room list.
                if (_teamRooms == null)
                {
                    _teamRooms = new ObservableCollection<ScanFolderEntry>();

                    if (GetRooms.CanExecute(null))
                    {
                        GetRooms.Execute(null);
                    }
                }
                
                return _teamRooms;
            }
            set
            {
                _teamRooms = value;
                RaisePropertyChanged("TeamRooms");
            }
        }

        public List<ScanFolderEntry> FoldersInTeamRoom
        {
            get
            {
                if (_foldersInTeamRoom == null)
                {
                    _foldersInTeamRoom = new List<ScanFolderEntry>();
                }

                return _foldersInTeamRoom;
            }
            set
            {
                _foldersInTeamRoom = value;
                RaisePropertyChanged("FoldersInTeamRoom");

            }
        }

        public List<ScanFolderEntry> FavoriteFolders
        {
            get
            {
                if (_favoriteFolders == null)
                {
                    // Loaded from settings only on first read. A failed load (null) or an empty
                    // stored list both give a new empty list, so callers can always Add to it.
                    _favoriteFolders = LoadFavoriteFolders();

                    if (_favoriteFolders == null || _favoriteFolders.Count == 0)
                    {
                        _favoriteFolders = new List<ScanFolderEntry>();
                    }
                }

                return _favoriteFolders;
            }

            set
            {
                _favoriteFolders = value;
                RaisePropertyChanged("FavoriteFolders");
                
            }
        }

        public bool IsBusy
        {
            get { return _isBusy; }
            set
            {
                _isBusy = value;
                RaisePropertyChanged("IsBusy");
            }
        }
        #endregion binding properties

        #region commands
        public ICommand AddFolderFavorite
        {
            get
            {
                if (_addFolderFavoriteDelegateCommand == null)
                    _addFolderFavoriteDelegateCommand = new DelegateCommand(AddFolderFavoriteExecute, (parameter) =>
                    {
                        // Only a selected, writable folder can be added as a favorite.
                        return SelectedFolder != null && !SelectedFolder.IsReadOnly;
                    });

                return _addFolderFavoriteDelegateCommand;
            }
        }

        private void AddFolderFavoriteExecute(object parameter)
        {
            // Expects the settings window as the parameter and reads the tree and room selection
            // from its controls, not from SelectedFolder.
            SettingsWindow settingsWindow = (SettingsWindow)parameter;
            if (settingsWindow.new_target_treeview.SelectedItem != null)
            {
                ScanFolderEntry selectedFolderEntry = (ScanFolderEntry)settingsWindow.new_target_treeview.SelectedItem;
                ScanFolderEntry entry = selectedFolderEntry;
                string folderName = "";

                // Builds the path from leaf to root by prefixing each parent. For Leaf under Sub
                // under Root the name grows "Leaf", then "Sub/Leaf", then "Root/Sub/Leaf". The
                // loop ends when Parent is null or reading it throws.
                while (entry != null)
                {
                    if (folderName == string.Empty)
                    {
                        folderName = entry.FolderName.ToString();
                    }
                    else
                    {
                        folderName = entry.FolderName.ToString() + "/" + folderName;
                    }

                    try
                    {
                        entry = entry.Parent;
                    }
                    catch(Exception ex)
                    {
                        entry = null;
                    }
                }


                // The favorite is a new, flat entry: it keeps the id and read-only flag but has no
                // Parent, so the JSON holds no tree links.
                ScanFolderEntry folder = new ScanFolderEntry
                {
                    FolderName = folderName,
                    FolderId = selectedFolderEntry.FolderId,
                    IsReadOnly = selectedFolderEntry.IsReadOnly
                };

                // Without a selected room the favorite keeps no room id or name.
                if (settingsWindow.team_room.SelectedItem != null)
                {
                    ScanFolderEntry selectedRoomEntry = (ScanFolderEntry)settingsWindow.team_room.SelectedItem;
                    folder.RoomId = selectedRoomEntry.RoomId;
                    folder.RoomName = selectedRoomEntry.RoomName;
                }

                // Adding to the list does not notify by itself, so the event is raised by hand and
                // the bound list view is refreshed explicitly.
                FavoriteFolders.Add(folder);
                RaisePropertyChanged("FavoriteFolders");

                settingsWindow.TargetsListView.Items.Refresh();

                // Every change is saved at once, and the picker is then hidden and its selection
                // cleared.
                SaveFavoriteFolders(FavoriteFolders);
                NewFolderVisibility = false;
                TeamRoomVisibility = false;
                SelectedFolder = null;

                _addFolderFavoriteDelegateCommand.RaiseCanExecuteChanged();
                // The first favorite added unlocks the close button, which requires at least one
                // entry.
                _closeWindowDelegateCommand.RaiseCanExecuteChanged();
            }
        }

        public ICommand CloseWindow
        {
            get
            {
                if (_closeWindowDelegateCommand == null)
                    _closeWindowDelegateCommand = new DelegateCommand(CloseWindowExecute, (parameter) =>
                    {
                        // The window cannot be closed through this command while the favorites
                        // list is empty.
                        return FavoriteFolders.Count > 0;
                    });

                return _closeWindowDelegateCommand;
            }
        }

        private async void CloseWindowExecute(object parameter)
        {
            SettingsWindow settingsWindow = (SettingsWindow)parameter;

            // Marks the close as confirmed before closing, so a close by other means leaves
            // IsCancelled as it was.
            settingsWindow.IsCancelled = false;
            settingsWindow.Close();
        }

        public ICommand GetRooms
        {
            get
            {
                if (_getRoomsDelegateCommand == null)
                    _getRoomsDelegateCommand = new DelegateCommand(GetRoomsExecute, null);

                return _getRoomsDelegateCommand;
            }
        }

        /// <summary>
        /// Room count picks the layout. With several rooms all are listed, and the one named "Mein
        /// Konto" is chosen, else the first. With one room it is selected without being added to
        /// the list, and the room column is hidden. With none the user is told and the application
        /// shuts down. A null result changes nothing but the busy flag.
        /// </summary>
        private async void GetRoomsExecute(object parameter)
        {
            IsBusy = true;

            List < RoomInfo > roomList = await CloudServiceManager.GetRoomList();

            if (roomList != null)
            {
                if (roomList.Count > 1)
                {
                    foreach (RoomInfo room in roomList)
                    {
                        ScanFolderEntry roomEntry = new ScanFolderEntry();
                        roomEntry.RoomName = room.name;
                        roomEntry.RoomId = room.id;

                        TeamRooms.Add(roomEntry);

                        // If several rooms have this name, the last one wins, and each assignment
                        // triggers a folder load.
                        if (room.name == "Mein Konto")
                        {
                            CurrentTeamRoom = roomEntry;
                        }
                    }

                    if (CurrentTeamRoom == null)
                    {
                        CurrentTeamRoom = TeamRooms[0];
                    }
                }
                else
                {
                    if (roomList.Count == 1 && CurrentTeamRoom == null)
                    {
                        // Selecting this single room also starts its folder load through the
                        // CurrentTeamRoom setter.
                        ScanFolderEntry roomEntry = new ScanFolderEntry() { RoomName = roomList[0].name, RoomId = roomList[0].id};
                        CurrentTeamRoom = roomEntry;
                    }
                    else if(roomList.Count == 0)
                    {
                        MessageBox.Show("Es konnte kein aktiver Account gefunden werden.");
                        App.Current.Shutdown();
                    }
                    TeamRoomVisibility = false;
                    ColumnWidth = 0;
                }
            }

            IsBusy = false;
        }

        public ICommand RemoveFolderFavorite
        {
            get
            {
                if (_removeFolderFavorite == null)
                    _removeFolderFavorite = new DelegateCommand(RemoveFolderFavoriteExecute, (parameter) =>
                    {
                        return CurrentFavoriteFolder != null;
                    });

                return _removeFolderFavorite;
            }
        }

        /// <summary>
        /// After removal the selection moves to the previous entry, or to the new first entry when
        /// the first was removed. For favorites A, B, C, removing B selects A, and removing A
        /// selects B.
        /// </summary>
        private async void RemoveFolderFavoriteExecute(object parameter)
        {
            int currentIndex = FavoriteFolders.IndexOf(CurrentFavoriteFolder);
            FavoriteFolders.Remove(CurrentFavoriteFolder);

            if (currentIndex - 1 >= 0)
                CurrentFavoriteFolder = FavoriteFolders[currentIndex - 1];
            else if(currentIndex == 0 && FavoriteFolders.Count > 0)
                CurrentFavoriteFolder = FavoriteFolders[currentIndex];

            RaisePropertyChanged("FavoriteFolders");

            SettingsWindow settingsWindow = (SettingsWindow)parameter;

            settingsWindow.TargetsListView.Items.Refresh();

            SaveFavoriteFolders(FavoriteFolders);
        }

        private DelegateCommand _getFoldersDelegateCommand = null;
        public ICommand GetFolders
        {
            get
            {
                if (_getFoldersDelegateCommand == null)
                    _getFoldersDelegateCommand = new DelegateCommand(GetFoldersExecute, null);

                return _getFoldersDelegateCommand;
            }
        }

        private async void GetFoldersExecute(object parameter)
        {
            // Opens the folder picker. Reading TeamRooms here starts the room load if it has not
            // run yet.
            NewFolderVisibility = true;

            if (TeamRooms != null && TeamRooms.Count > 0)
            {
                TeamRoomVisibility = true;
                ColumnWidth = 150;
            }

            // A null or empty room id falls back to the account's own folders through the
            // null-room path.
            if (CurrentTeamRoom != null && CurrentTeamRoom.RoomId != null && CurrentTeamRoom.RoomId != string.Empty)
            {
                GetFoldersOfRoom(CurrentTeamRoom.RoomId);
            }
            else
            {
                GetFoldersOfRoom(null);
            }
        }

        /// <summary>
        /// Recursively converts the service's nested folder lists into ScanFolderEntry nodes.
        /// Top-level entries go to rootList, and deeper ones go into their parent's Folders and
        /// point back through Parent, which AddFolderFavoriteExecute relies on.
        /// </summary>
        private static void GenerateListOfFoldersOfTeamRoom(List<ScanFolderEntry> rootList, ScanFolderEntry entry, List<FolderInfo> list)
        {
            foreach (FolderInfo folder in list)
            {
                ScanFolderEntry folderEntry = new ScanFolderEntry();
                folderEntry.FolderName = folder.name;
                folderEntry.FolderId = folder.id;
                folderEntry.Parent = entry;
                folderEntry.IsReadOnly = folder.isReadOnly;

                if (entry == null)
                {
                    rootList.Add(folderEntry);
                }
                else
                {
                    if (entry.Folders == null)
                    {
                        entry.Folders = new List<ScanFolderEntry>();
                    }
                    entry.Folders.Add(folderEntry);
                }

                if (folder.folder != null)
                {
                    GenerateListOfFoldersOfTeamRoom(rootList, folderEntry, folder.folder);
                }

            }
        }

        private async void GetFoldersOfRoom(string roomId)
        {
            try
            {
                IsBusy = true;
                string roomToken = "";
                // No room means the user's own folders: the external token is used if it is
                // non-empty, otherwise the regular API token.
                if (roomId == null)
                {
                    roomToken = SecureStringHelper.CreateString(CloudServiceManager.ExternalApiToken);
                    if (string.IsNullOrEmpty(roomToken))
                    {
                        roomToken = SecureStringHelper.CreateString(CloudServiceManager.ApiToken);
                    }
                }

                if (roomId != null)
                {
                    // An empty room id requests a token from no source, so the folder list is
                    // requested with an empty token.
                    if (roomId != string.Empty)
                    {
                        roomToken = await CloudServiceManager.GetTeamRoomToken(roomId);
                    }
                }

                List<FolderInfo> folderList = await CloudServiceManager.GetFolderList(roomToken);

                if (folderList != null)
                {
                    List<ScanFolderEntry> rootList = new List<ScanFolderEntry>();
                   
                    // Unless the trash folder should be shown, the list is replaced by the
                    // children of the first top-level entry with typeId 0. If no entry has that
                    // type, the full list is kept.
                    if (!Settings.Default.ShowTrashFolder)
                    {
                        foreach (FolderInfo folder in folderList)
                        {
                            if (folder.typeId == 0)
                            {
                                folderList = folder.folder;
                                break;
                            }
                        }
                    }

                    // If the chosen entry has no children, FoldersInTeamRoom keeps its previous
                    // value.
                    if (folderList != null)
                    {
                        GenerateListOfFoldersOfTeamRoom(rootList, null, folderList);

                        FoldersInTeamRoom = rootList;
                    }
                }
                else
                {
                    // A null list from the service clears the tree, so folders of the previous
                    // room are not left visible.
                    FoldersInTeamRoom = new List<ScanFolderEntry>();
                }

                // The token string is cleared once the list has been fetched.
                roomToken = "";
                IsBusy = false;
            }
            catch(Exception ex)
            {
                // Any failure, including a failed token or folder request, resets the busy flag
                // and shows the exception message.
                IsBusy = false;
                MessageBox.Show(ex.Message);
            }
        }

        /// <summary>
        /// Saves the whole list as one JSON string in the user settings. Any failure is only
        /// reported in a message box, not rethrown.
        /// </summary>
        public static void SaveFavoriteFolders(List<ScanFolderEntry> favoriteFolders)
        {
            try
            {
                string jsonSerializedFolders = JsonConvert.SerializeObject(favoriteFolders);
                Settings.Default.FavoriteFolders = jsonSerializedFolders;
                Settings.Default.Save();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Fehler beim Speichern der Favoriten-Ordner");
            }
        }

        /// <summary>
        /// Returns null after showing a message if reading or parsing fails; the FavoriteFolders
        /// getter replaces that with an empty list.
        /// </summary>
        public static List<ScanFolderEntry> LoadFavoriteFolders()
        {
            try
            {
                string jsonSerializedFolders = Settings.Default.FavoriteFolders;
                var deserializedFolders = JsonConvert.DeserializeObject<List<ScanFolderEntry>>(jsonSerializedFolders);
                return deserializedFolders;
            }
            catch (Exception ex)
            {
                MessageBox.Show("Fehler beim Laden der Favoriten-Ordner");
                return null;
            }
        }
        #endregion commands
    }
}
