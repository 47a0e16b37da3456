/*
 * Asset holding a list of Wwise banks, with checks that compare banks by Id rather than by
 * reference. ContainsBank scans for a single bank, while ContainsSameBanksAs needs identical ids
 * in identical order.
 */
using UnityEngine;
using AK.Wwise;

namespace Brivatia
{
    [CreateAssetMenu(fileName = "SoundBank", menuName = "Brivatia/Audio/Sound Bank Asset")]
    public class SoundBankAsset : ScriptableObject
    {
        public Bank[] soundBanks;

        public bool ContainsBank(Bank bank)
        {
            for(int i = 0; i < soundBanks.Length; ++i)
            {
                if(bank.Id == soundBanks[i].Id)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Order matters: [A, B] and [B, A] compare unequal. A null array on either side, or a null
        /// other, returns false rather than matching.
        /// </summary>
        public bool ContainsSameBanksAs(SoundBankAsset other)
        {
            if(other == null || other.soundBanks == null || soundBanks == null)
            {
                return false;
            }

            if(other.soundBanks.Length == soundBanks.Length)
            {
                for (int i = 0; i < soundBanks.Length; ++i)
                {
                    if(soundBanks[i].Id != other.soundBanks[i].Id)
                    {
                        return false;
                    }
                }

                return true;
            }

            return false;
        }
    }
}
