// Stand-in for a game's global high-score server: one board per game kept in memory, ranked by
// score (rank 1 = best, equal scores by submission order). Thread-safe: clients call it from background tasks.
using System.Collections.Generic;

namespace Stubs.ScoreServer
{
    public static class ScoreBoard
    {
        // When set, every request answers this error, as an unreachable server would
        public static string Error;

        public class Row
        {
            public int Rank;
            public string Name;
            public int Score;
            public string PlayerId;
        }

        // Rows of a window, ranked, and where the window starts (0-based), or Error
        public class Answer
        {
            public int Start;
            public List<Row> Rows = new List<Row>();
            public string Error;
        }

        static readonly Dictionary<string, List<Row>> boards = new Dictionary<string, List<Row>>();

        // Adds a score; returns the error or null
        public static string Submit(string board, string playerId, string name, int score)
        {
            if (Error != null) return Error;
            lock (boards)
            {
                List<Row> rows = Board(board);
                // After every equal score, so earlier submissions keep the better rank
                rows.Insert(rows.FindLastIndex(r => r.Score >= score) + 1, new Row { Name = name, Score = score, PlayerId = playerId });
                return null;
            }
        }

        // The window [start, start + count), or the window of count rows around the player's best
        // score when centreOnPlayerId is given (the top window if the player has none)
        public static Answer Query(string board, int start, int count, string centreOnPlayerId)
        {
            if (Error != null) return new Answer { Start = start, Error = Error };
            lock (boards)
            {
                List<Row> rows = Board(board);
                if (centreOnPlayerId != null)
                {
                    int mine = rows.FindIndex(r => r.PlayerId == centreOnPlayerId);
                    start = mine < 0 ? 0 : System.Math.Max(0, System.Math.Min(mine - count / 2, rows.Count - count));
                }
                var answer = new Answer { Start = start };
                for (int i = System.Math.Max(0, start); i < System.Math.Min(rows.Count, start + count); i++)
                    answer.Rows.Add(new Row { Rank = i + 1, Name = rows[i].Name, Score = rows[i].Score, PlayerId = rows[i].PlayerId });
                return answer;
            }
        }

        static List<Row> Board(string board)
        {
            List<Row> rows;
            if (!boards.TryGetValue(board, out rows))
                boards[board] = rows = new List<Row>();
            return rows;
        }
    }
}
