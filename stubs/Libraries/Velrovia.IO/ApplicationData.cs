// Stand-in for the outside Velrovia.IO library: a small working replacement written from this project's callers.
using System;
using System.IO;
using System.Reflection;

namespace Velrovia.IO
{
    public static class ApplicationData
    {
        /// <summary>
        /// The path of fileName in this program's folder in the user's application-data folder,
        /// which it creates.
        /// </summary>
        public static string GetFullPath(string fileName)
        {
            Assembly entry = Assembly.GetEntryAssembly();
            string program = entry == null ? null : entry.GetName().Name;
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create),
                program ?? "Application");
            Directory.CreateDirectory(folder);
            return Path.Combine(folder, fileName);
        }
    }
}
