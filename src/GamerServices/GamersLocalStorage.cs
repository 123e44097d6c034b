using System.Collections.Generic;
using System.IO;
using System.Text;
using System;

using Velrovia.IO;
using Microsoft.Xna.Framework.Resources;


namespace Microsoft.Xna.Framework.GamerServices
{

    // this is a temporary stop gap to try and enable demos using the XNA Guide.
    // the cach file resinding in appdata will not work for terminal services clients, 
    // or non-windows platforms.
    // a long term solution would be to use XLA (however needs xbox dev account)
    // or at minimum use SteamWorks.

    /// <summary>
    /// Used by the guide to store serailized stored gamers to disk, so that they can
    /// persist between game sessions.
    /// </summary>
    internal static class GamersLocalStorage
    {
        // correct file format, that allows backwards compatiblilty with older verions:
        // older version (when we didn't store email) was just UInt16 Count of gamers
        // starting in v1 we have new magic number UInt16 Count minus 32767
        // then we have UInt16 Value representing file version number, (backwards comparible)
        // then the actual UInt16 count of gamers.

        // if the signed in gamer tag, has save password ticked, then
        // we persist the signed in code file saving 100% of the time, only the encryption method
        // will change between platforms, 

        private const string FileName = "gamers.cache";

        // used as low as possible number (for v0 where we don't have one)
        // following the .net serialization convention where magic number follows.
        private const ushort MagicNumber = 32767;
        /// <summary>
        /// The first UInt16 of the file is written as MagicNumber + FileVersion, which is 32768.
        /// </summary>
        private const ushort FileVersion = 1;

        private static readonly string GamersCacheFilePath;
        private static readonly Encoding TextEncoding;

        /// <summary>
        /// UTF8 is used for both reading and writing, so strings written with the length prefix
        /// read back the same.
        /// </summary>
        static GamersLocalStorage()
        {
            TextEncoding = System.Text.Encoding.UTF8;
            GamersCacheFilePath = ApplicationData.GetFullPath(FileName);


        }


        /// <summary>
        /// During a bulk update nothing goes to disk. The list is only remembered, and it is
        /// written once by EndBulkUpdate. Any later call must pass the same list object or an
        /// exception is thrown.
        /// </summary>
        private static bool WriteGamersToFile(List<SignedInGamer> gamers)
        {
            if (isInBulkUpdate)
            {
                if(bulkUpdateGamers == null)
                {
                    bulkUpdateGamers = gamers;
                }
                else if(ReferenceEquals(gamers, bulkUpdateGamers) == false)
                {
                    throw new InvalidOperationException("gamers collection changed, cannot save changes as previous changes lost");
                }
                return true;
            }

            try
            {

                // Guests are removed from the caller's list itself, and not from a copy.
                gamers.RemoveAll(g => g.IsGuest);
                using (FileStream fs = File.Open(GamersCacheFilePath, FileMode.Create))
                {
                    using (BinaryWriter writer = new BinaryWriter(fs, TextEncoding))
                    {
                        // This version marker lets the reader tell the file apart from the old
                        // format. In the old format the first UInt16 was the gamer count, which
                        // stays below 32767.
                        writer.Write((UInt16)(MagicNumber + FileVersion));//magicNo + version
                        // The count is cast to UInt16, so more than 65535 gamers would wrap
                        // around.
                        writer.Write((UInt16)gamers.Count);

                        foreach (SignedInGamer gamer in gamers)
                        {
                            writer.Write(gamer.Gamertag);
                            writer.Write(gamer.Email == null ? String.Empty : gamer.Email);
                            writer.Write(gamer.SavePassword);
                            writer.Write(gamer.SignInAutomatically);
                            // The code length and bytes are written only when SavePassword is
                            // true, and the reader checks the same flag. The two must stay in
                            // step.
                            if (gamer.SavePassword)
                            {
                                writer.Write((UInt16)gamer.Code.Length);
                                writer.Write(gamer.Code);
                            }

                            // A null GamerData is written as length 0 and is read back as null.
                            UInt16 gamerDataLength = 0;
                            if (gamer.GamerData != null)
                            {
                                gamerDataLength = (UInt16)gamer.GamerData.Length;
                            }
                            writer.Write(gamerDataLength);
                            if (gamerDataLength > 0)
                            {
                                writer.Write(gamer.GamerData);
                            }
                        }
                    }
                }
                // When the write succeeds true is returned, and on any exception a message is
                // shown and false is returned.
                return true;
            }
            catch(Exception ex)
            {
                // cache file write failures are not terminal, the user settings will eventually
                // make it to disk, we just don't want to throw.

                Guide.ShowMessage(MessageBoxIcon.Error, Strings.GuideMessage_GamerCacheWriteFailed, ex.Message);
                return false;
            }
        }

        private static bool isInBulkUpdate;
        private static List<SignedInGamer> bulkUpdateGamers;

        /// <summary>
        /// Bulk updates cannot be nested. A second Begin before End throws.
        /// </summary>
        internal static void BeginBulkUpdate()
        {
            if(isInBulkUpdate)
            {
                throw new InvalidOperationException("Update already begun, call EndUpdate() to end update");
            }
            isInBulkUpdate = true;
        }
        
        internal static bool EndBulkUpdate()
        {
            if(isInBulkUpdate == false)
            {
                throw new InvalidOperationException("Update not begun, call BeginUpdate() first");
            }
            isInBulkUpdate = false;

            // If nothing was saved while the update was open, End writes nothing and returns true.
            if(bulkUpdateGamers != null)
            {
                bool retVal = WriteGamersToFile(bulkUpdateGamers);
                bulkUpdateGamers = null;
                return retVal;
            }
            return true;

        }

        //returns gamers from media - a failre to read from media doe snot cause an exception
        // we either return true and a list, or false and null reference.
        internal static bool TryReadGamersFromFile(out List<SignedInGamer> gamers)
        {
            // While a bulk update is open, reads return the pending list so that later edits build
            // on unsaved changes.
            if (isInBulkUpdate && bulkUpdateGamers != null)
            {
                gamers = bulkUpdateGamers;
                return true;
            }

            try
            {

                // A missing file is treated as a success with an empty list, and not as an error.
                if (!File.Exists(GamersCacheFilePath))
                {
                    gamers = new List<SignedInGamer>();
                    return true;
                }


                using (FileStream fs = File.OpenRead(GamersCacheFilePath))
                {
                    using (BinaryReader reader = new BinaryReader(fs, TextEncoding))
                    {
                        UInt16 fileVersion = 0;
                        UInt16 gamersCount = 0;
                        UInt16 storedVersion = reader.ReadUInt16();
                        // A value at or above MagicNumber is a versioned header. 32768 gives
                        // version 1, followed by the count. A lower value is the old format, where
                        // this value is the count itself.
                        if (storedVersion >= MagicNumber)
                        {
                            fileVersion = (UInt16)(storedVersion - MagicNumber);
                            gamersCount = reader.ReadUInt16();
                        }
                        else
                        {
                            gamersCount = storedVersion;
                        }

                        // version can be used when further extending our persisted format, for now it's not used
                        // only version 0 .. 1 have formats.
                        // version: 0, outdated format, simple UInt16 gamersCount
                        // version: 1, MagicNumber, UInt16 version, UInt16 count

                        // we have to set gamers now (vars underphysiaclly written)
                        gamers = new List<SignedInGamer>();
                        for (int gamerCount = 0; gamerCount < gamersCount; gamerCount++)
                        {
                            SignedInGamer gamer = new SignedInGamer();
                            gamer.Gamertag = reader.ReadString();
                            // Version 0 files have no email field, so Email is left unset for
                            // them.
                            if (fileVersion >= 1)
                            {
                                gamer.Email = reader.ReadString();
                            }

                            gamer.SavePassword = reader.ReadBoolean();
                            gamer.SignInAutomatically = reader.ReadBoolean();
                            if (gamer.SavePassword)
                            {
                                UInt16 credLength = reader.ReadUInt16();

                                // ReadBytes can return fewer bytes than asked for at the end of
                                // the file. After that the fields that follow are read out of
                                // step.
                                gamer.Code = reader.ReadBytes(credLength);
                            }

                            UInt16 gamerDataLength = reader.ReadUInt16();
                            if (gamerDataLength > 0)
                            {
                                gamer.GamerData = reader.ReadBytes(gamerDataLength);
                            }
                            gamers.Add(gamer);
                        }
                    }
                }
                return true;
            }
            catch(Exception ex)
            {
                // the user settings cannot be read, tell the user and report failure.

                Guide.ShowMessage(MessageBoxIcon.Error, Strings.GuideMessage_GamerCacheReadFailed, ex.Message);
            }

            // file access failed, leave list to null
            gamers = null;
            // On a failed read the caller gets null, never a partial list.
            return false;

        }


        /// <summary>
        /// Adds the specified gamer if they don't already exist in the cache,
        /// otherewise they will update the existing stored gamer. If the cached file
        /// cannot be read or written, false is returned.
        /// </summary>
        internal static bool TryAddOrUpdateStoredGamer(SignedInGamer gamer, string gamerTagToUpdate = null)
        {
            // Guests are refused here. WriteGamersToFile would also drop them from the list.
            if (gamer.IsGuest)
            {
                throw new InvalidOperationException("Guest gamer cannot be persisted");
            }

            //read the file so long as file access does not fail
            // or a corrupt file exception is thrown.
            List<SignedInGamer> gamers;


            //if gamerTagToUpdate != null then we use this to find the existing stored tag,

            if (TryReadGamersFromFile(out gamers))
            {
                // With no old tag given, the gamer's current tag is matched. Passing the old tag
                // lets a renamed gamer replace their own entry.
                if (gamerTagToUpdate == null)
                {
                    gamerTagToUpdate = gamer.Gamertag;
                }
                // if multiple profiles (issue) then we update first match found.
                bool updated = false;
                for (int i = 0; i < gamers.Count; i++)
                {
                    // Only the first entry with the same tag is replaced. Any duplicates stay in
                    // the list.
                    if (gamers[i].Gamertag == gamerTagToUpdate)
                    {
                        gamers[i] = gamer;
                        updated = true;
                        break;
                    }
                }

                if (!updated)
                {
                    gamers.Add(gamer);
                }

                return WriteGamersToFile(gamers);
            }

            return false;
        }

        /// <summary>
        /// Removes the specified gamer from the cached gamers file.
        /// </summary>
        internal static bool TryDeleteStoredGamer(SignedInGamer gamerToDelete)
        {
            if (gamerToDelete.IsGuest)
            {
                throw new InvalidOperationException("Guest gamer cannot be persisted");
            }

            return TryDeleteStoredGamer(gamerToDelete.Gamertag);
        }

        /// <summary>
        /// Removes the stored gamer based on gamertag - useful since we have this anyway
        /// </summary>
        internal static bool TryDeleteStoredGamer(String gamertag)
        {
            List<SignedInGamer> gamers;

            if (TryReadGamersFromFile(out gamers))
            {
                for (int i = 0; i < gamers.Count; i++)
                {
                    // The comparison is ordinal and case-sensitive. Only the first match is
                    // removed.
                    if (String.CompareOrdinal(gamers[i].Gamertag, gamertag) == 0)
                    {
                        gamers.RemoveAt(i);
                        return WriteGamersToFile(gamers);
                    }
                }

                // An unknown gamertag shows an error and returns false, and the file is not
                // touched.
                Guide.ShowMessage(MessageBoxIcon.Error, Strings.GuideMessage_DeleteGamerFailed,
                    String.Format(Strings.GuideMessage_DeleteGamerFailedMsg, gamertag));
            }
            return false;
        }
    }
}
