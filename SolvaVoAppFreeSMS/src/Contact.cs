namespace SolvaVo.App.FreeSMS
{
    /// <summary>
    /// One entry of the address book, from GetAddressBook.
    /// </summary>
    public class Contact
    {
        public string Name;
        public string Mobile;
        public string Phone;
        public string Email;

        public Contact(string name, string mobile, string phone, string email)
        {
            Name = name;
            Mobile = mobile;
            Phone = phone;
            Email = email;
        }
    }
}
