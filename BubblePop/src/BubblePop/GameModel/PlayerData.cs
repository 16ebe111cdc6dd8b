using System.Runtime.Serialization;

namespace BubblePop.GameModel
{
    /// <summary>
    /// A player's best result on one level, stored in AppSettings.PlayerInfo under "{pack}x{level}".
    /// </summary>
    [DataContract]
    public class PlayerData
    {
        /// <summary>
        /// Stars earned, 0 to 3.
        /// </summary>
        [DataMember]
        public int StarCounter;

        [DataMember]
        public int HighScore;
    }
}
