using System;
using System.Runtime.Serialization;

namespace Salad
{
    // Player and sound settings shared by every Salad game
    [DataContract]
    public class SaladSettings
    {

        [DataMember]
        public string PlayerName = "Player";

        // Made once for a new profile and then kept in the settings file; it marks the player's global scores
        [DataMember]
        public string PlayerId = Guid.NewGuid().ToString();

        [DataMember]
        public bool MusicEnabled = true;

        [DataMember]
        public bool SFXEnabled = true;

        [DataMember]
        public float MusicVolume = 1f;

        [DataMember]
        public float SFXVolume = 1f;

    }
}
