using System.Management;
using System.Security.Cryptography;

namespace API_Inspector
{
    /// <summary>
    /// Has no members.
    /// </summary>
    public class MachineInfo
    {
        public MachineInfo()
        {
        }
    }
}
