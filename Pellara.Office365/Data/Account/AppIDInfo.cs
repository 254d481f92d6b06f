/*
 * Plain data holder pairing a client ID string with its secret.
 */
namespace Pellara.Office365.Data.Account {
    

    public class AppIDInfo {
        public string clientID { get; set; }
        public string secret { get; set; }


    }
}
