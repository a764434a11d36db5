/*
 * Holds a user's tokens and identifiers. Clone returns a shallow memberwise copy with the same
 * values.
 */
namespace VODRecorder2.Models
{
    public class UserInfo
    {
        public string refresh_token { get; set; }
        public string access_token { get; set; }
        public string unionid { get; set; }
        public string uid { get; set; }

        public string nickName { get; set; }


        public UserInfo Clone()
        {
            return (UserInfo)this.MemberwiseClone();
        }
    }
}
