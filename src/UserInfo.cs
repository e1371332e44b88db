/*
 * Holds one user record: Program reads it after the device read calls fill it. The constructor
 * sets every string to empty, privilege 0, enabled false, and ten empty fingerprint slots.
 */
using System;

namespace BrivaNix
{
    public class UserInfo
    {
        public String userId;
        public String userName;
        public String userPassword;
        public int userPrivilege;
        public String userCardNumber;
        public bool userEnabled;
        public String[] fingerprints;
        public String face;
        public UserInfo()
        {
            userId = "";
            userName = "";
            userPassword = "";
            userPrivilege = 0;
            userCardNumber = "";
            userEnabled = false;
            // The ten slots match the loops over indices 0 to 9 in Program.
            fingerprints = new String[10];
            face = "";
            for (int i = 0; i < 10; i++) fingerprints[i] = "";
        }
    }
}
