/*
 * Builds two static lookup tables between Wwise events and the banks that include them from the
 * generated sound bank info XML, and notifies subscribers after a rebuild. UpdateEventBankMapping
 * clears both tables, reads snbk.info from the platform base path, and adds one entry in each
 * direction for every included event whose ids parse. It runs once after assemblies load and can
 * be called again to refresh. Exceptions while loading are logged, leaving the tables with
 * whatever was added before the failure and raising no event.
 */
using System;
using Microsoft.Collections.Extensions;
using System.IO;
using System.Xml;
using UnityEngine;

namespace Brivatia
{
    public static class SoundBankEventDirectory
    {
        /// <summary>
        /// Descriptor used as both key and value in the tables. Only id takes part in equality, so
        /// name is carried along for display.
        /// </summary>
        public struct WwiseObjectDesc
        {
            public string name;
            public uint id;

            /// <summary>
            /// Two descriptors with the same id but different names are equal, so they land on the
            /// same dictionary key.
            /// </summary>
            public override bool Equals(object obj)
            {
                return obj is WwiseObjectDesc && id == ((WwiseObjectDesc)obj).id;
            }

            public override int GetHashCode()
            {
                // The hash depends only on id, which keeps it consistent with Equals.
                return 1877310944 + id.GetHashCode();
            }
        }

        /// <summary>
        /// Map of event id to bank ids that contain it
        /// </summary>
        public static MultiValueDictionary<WwiseObjectDesc, WwiseObjectDesc> eventIdsToBankIds = new MultiValueDictionary<WwiseObjectDesc, WwiseObjectDesc>();

        /// <summary>
        /// Reverse mapping log of eventsIdsToBankIds, where we can find out which sound events are included in a bank
        /// </summary>
        public static MultiValueDictionary<WwiseObjectDesc, WwiseObjectDesc> bankIdsToEventIds = new MultiValueDictionary<WwiseObjectDesc, WwiseObjectDesc>();

        public static event Action eventIdsUpdated;

        /// <summary>
        /// Linear scan over the bank keys. It returns false with an empty name when the id is
        /// absent, for example before any mapping is built or when no info file exists.
        /// </summary>
        public static bool FindBankNameFromBankId(uint bankId, out string bankName)
        {
            bankName = string.Empty;
            foreach (var bankDesc in bankIdsToEventIds.Keys)
            {
                if (bankDesc.id == bankId)
                {
                    bankName = bankDesc.name;
                    return true;
                }
            }
            return false;
        }

        public static void UpdateEventBankMapping()
        {
            string soundBankInfoXmlPath = Path.Combine(AkBasePathGetter.GetPlatformBasePath(), "snbk.info");

            // Cleared first so a rebuild never mixes in stale entries. If the file is missing,
            // both tables stay empty and no event fires.
            eventIdsToBankIds.Clear();
            bankIdsToEventIds.Clear();

            // no snbk.info file implies that it was a non-generate-soundbanks source control.
            if (File.Exists(soundBankInfoXmlPath))
            {
                XmlDocument soundBankInfoXmlFile = new XmlDocument();
                // A null resolver stops the loader from fetching external DTDs or entities
                // referenced by the document.
                soundBankInfoXmlFile.XmlResolver = null;

                try
                {
                    using (var soundBankInfoFileStream = File.Open(soundBankInfoXmlPath, FileMode.Open, FileAccess.Read, FileShare.Read))
                    {
                        soundBankInfoXmlFile.Load(soundBankInfoFileStream);

                        XmlNode rootNode = soundBankInfoXmlFile.SelectSingleNode("SoundBanksInfo");
                        XmlNode soundBanksNode = rootNode?.SelectSingleNode("SoundBanks");
                        if (soundBanksNode != null)
                        {
                            var soundBankNodes = soundBanksNode.SelectNodes("SoundBank");
                            foreach (XmlNode soundBank in soundBankNodes)
                            {
                                var bankName = soundBank.SelectSingleNode("ShortName").InnerText;
                                XmlNode includedEvents = soundBank.SelectSingleNode("IncludedEvents");
                                if (includedEvents != null)
                                {
                                    var includedEventNodes = includedEvents.SelectNodes("Event");
                                    foreach (XmlNode includedEvent in includedEventNodes)
                                    {
                                        bool succeededEventIdParse = uint.TryParse(includedEvent.Attributes["Id"].Value, out uint eventId);
                                        var eventName = includedEvent.Attributes["Name"].Value;
                                        // The bank id is reparsed for each event. A bank whose Id
                                        // fails to parse contributes no entries, and neither does
                                        // an event with an unparsable Id.
                                        bool succeededBankIdParse = uint.TryParse(soundBank.Attributes["Id"].Value, out uint bankId);
                                        if (succeededEventIdParse && succeededBankIdParse)
                                        {
                                            var eventDesc = new WwiseObjectDesc
                                            {
                                                id = eventId,
                                                name = eventName,
                                            };
                                            var bankDesc = new WwiseObjectDesc
                                            {
                                                id = bankId,
                                                name = bankName,
                                            };
                                            // Both directions are added together so that each
                                            // table stays the reverse of the other.
                                            eventIdsToBankIds.Add(eventDesc, bankDesc);
                                            bankIdsToEventIds.Add(bankDesc, eventDesc);
                                        }
                                    }
                                }
                            }
                        }
                    }

                    // Reached only after a load without exceptions, including when the document
                    // has no SoundBanks node and both tables are empty.
                    eventIdsUpdated?.Invoke();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }
        }

        /// <summary>
        /// AfterAssembliesLoaded makes this run once at startup, before the first scene loads.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterAssembliesLoaded)]
        static void Init()
        {
            UpdateEventBankMapping();
        }
    }
}
