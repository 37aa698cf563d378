/*
 * Holds a user as a directory and id pair, set once through Initiate, and renders it joined by a
 * backslash, by a semicolon, or as key=value text. The string constructor accepts either separator
 * by turning backslashes into semicolons before splitting.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Garvovex.Sense.Communication.Communication;
namespace Scheduler.Domain.Model
{
    public class UserInfo : IUserInfo
    {
        public string UserDirectory { get; private set; }
        public string UserId { get; private set; }
        public string CompleteUser
        {
            get
            {
                return $"{UserDirectory}\\{UserId}";
            }
        }
        public string OriginalFormat
        {
            get
            {
                return $"{UserDirectory};{UserId}";
            }
        }
        public string EngineFormat
        {
            get
            {
                return $"UserDirectory={UserDirectory}; UserId={UserId}";
            }
        }

        public bool IsEmpty
        {
            get
            {
                // OriginalFormat always contains the separator, so IndexOf never returns -1 and
                // Remove keeps only the text before it; the test therefore looks at UserDirectory
                // alone, e.g. an empty directory with id bob gives ;bob, then an empty string,
                // then true.
                return string.IsNullOrEmpty(OriginalFormat.Remove(OriginalFormat.IndexOf(';')));
            }
        }
        public bool IsSchedulerUser
        {
            get
            {
                if(string.IsNullOrEmpty(UserId) || string.IsNullOrEmpty(UserDirectory))
                {
                    return false;
                }
                // Both comparisons are ordinal and case-sensitive, so a directory of internal in
                // lower case does not match.
                return UserDirectory.Equals("INTERNAL") && UserId.Equals(CommunicationConstants.GetServiceAccountUserId(GarvovexSenseService.Scheduler));
            }
        }
        public static IUserInfo Empty { get { return new UserInfo(); } }
        public static UserInfo SchedulerUser
        {
            get
            {
                return new UserInfo("INTERNAL",CommunicationConstants.GetServiceAccountUserId(GarvovexSenseService.Scheduler));
            }
        }
        public UserInfo() : this(string.Empty, string.Empty)
        {
        }
        /// <summary>
        /// A null argument throws NullReferenceException at Contains before the format check runs.
        /// </summary>
        public UserInfo(string userInfo)
        {
            if(userInfo.Contains("\\"))
            {
                userInfo = userInfo.Replace("\\",";");
            }
            var values = userInfo.Split(';');
            if(values.Count()!=2)
            {
                throw new ArgumentException("Incorrect format of parameter", nameof(userInfo));
            }
            Initiate(values[0],values[1]);
        }
       
        public UserInfo(string userDirectory, string userId)
        {
            Initiate(userDirectory, userId);
        }

        private void Initiate(string userDirectory, string userId)
        {
            UserDirectory = userDirectory;
            UserId = userId;
        }

    }
}
