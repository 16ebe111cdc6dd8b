using System.Runtime.Serialization;

namespace Salad
{
    // One row of a score table; Rank and PlayerId are filled by the global board
    [DataContract]
    public class ScoreRecord
    {

        [DataMember]
        public string Name;

        [DataMember]
        public int Score;

        [DataMember]
        public int Rank;

        [DataMember]
        public string PlayerId;

        public ScoreRecord(string name, int score)
        {
            Name = name;
            Score = score;
        }

    }
}
