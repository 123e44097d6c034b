/*
 * Serializable exception type for gamer privilege failures; it only offers a parameterless
 * constructor.
 */
using System;
using System.Security;
using System.Security.Permissions;


namespace Microsoft.Xna.Framework.GamerServices
{
    [SerializableAttribute]
    public class GamerPrivilegeException : Exception
    {
        public GamerPrivilegeException()
        {
        }
    }
}
