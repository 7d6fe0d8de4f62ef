/*
 * Holds a user's name, account and station, and formats name with account for display.
 */
namespace WebPrintTool
{    
    public class UserInfo
    {
        public string UserName { get; set; }
        public string Account { get; set; }
        public string StationName { get; set; }

        public override string ToString()
        {
            // A null or empty UserName gives "", whatever Account holds.
            if (!string.IsNullOrEmpty(UserName))
            {
                return UserName + "(" + Account + ")";
            }
            else return "";
        }
    }
}
