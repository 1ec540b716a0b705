using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using xScan.Properties;

namespace xScan
{
    /// <summary>
    /// Lists the contacts that have an address for the message type; the chosen address is kept
    /// in Settings.SelectedContact.
    /// </summary>
    public partial class ContactWindow : Window
    {
        private readonly string addressProperty;

        public ContactWindow(MainViewModel.MessageType messageType)
        {
            InitializeComponent();
            addressProperty = messageType == MainViewModel.MessageType.Mail ? "Email" : "Fax";
            AddressColumn.DisplayMemberBinding = new Binding(addressProperty);
            LoadContacts();
        }

        private string AddressOf(Contact contact)
        {
            return addressProperty == "Email" ? contact.Email : contact.Fax;
        }

        private async void LoadContacts()
        {
            List<Contact> contacts = await CloudServiceManager.GetContactList(SecureStringHelper.CreateString(CloudServiceManager.ApiToken));
            if (contacts != null)
            {
                ContactList.ItemsSource = contacts.Where(contact => !string.IsNullOrWhiteSpace(AddressOf(contact))).ToList();
            }
        }

        private void ChooseButton_Click(object sender, RoutedEventArgs e)
        {
            Contact contact = ContactList.SelectedItem as Contact;
            if (contact != null)
            {
                Settings.Default.SelectedContact = AddressOf(contact);
                Close();
            }
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
