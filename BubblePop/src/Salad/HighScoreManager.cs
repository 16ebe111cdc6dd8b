using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using Stubs.ScoreServer;

namespace Salad
{
    // A game's local score table (kept in the settings) and its window onto the global board
    public class HighScoreManager : IAppSettings
    {

        string name;

        // Sorted by Score descending; equal scores in the order they were saved
        List<ScoreRecord> localScores = new List<ScoreRecord>();

        // Server calls run one after another off the game thread, as one connection would
        Task serverCalls = Task.CompletedTask;

        // Number of the latest global request and of the one the answer is for; guarded by lock (this)
        int requested, answered;
        ScoreBoard.Answer answer;
        bool centred;
        int requestedStart;

        // The latest request has its answer; read under lock (this)
        bool AnswerReady { get { return answered == requested && answer != null; } }

        public HighScoreManager(string name)
        {
            this.name = name;
        }

        public void SaveSettings(Dictionary<string, object> dict)
        {
            dict[name] = new List<ScoreRecord>(localScores);
        }

        public void LoadSettings(Dictionary<string, object> dict)
        {
            object stored;
            localScores = dict.TryGetValue(name, out stored) && stored is List<ScoreRecord>
                ? new List<ScoreRecord>((List<ScoreRecord>)stored) : new List<ScoreRecord>();
        }

        // Tags are not used: the board ranks all of a game's scores together
        public void SaveScore(ScoreRecord record, bool submit, params string[] tags)
        {
            if (record.PlayerId == null)
                record.PlayerId = AppSettingsManager.SaladSettings.PlayerId;
            localScores.Insert(localScores.FindLastIndex(r => r.Score >= record.Score) + 1, record);

            if (submit)
            {
                serverCalls = serverCalls.ContinueWith(t =>
                {
                    string error = ScoreBoard.Submit(name, record.PlayerId, record.Name, record.Score);
                    if (error != null)
                        Console.WriteLine("Score not submitted: " + error);
                }, TaskScheduler.Default);
            }
        }

        public int GetLocalScoreCount()
        {
            return localScores.Count;
        }

        public bool GetLocalScores(int start, int count, List<ScoreRecord> into)
        {
            into.Clear();
            into.AddRange(localScores.Skip(start).Take(count));
            return into.Count > 0;
        }

        // Asks the board for a window, or for the window around a player; the answer comes later
        public void RequestGlobalScore(int start, int count, bool unused, string centreOnPlayerId)
        {
            int request;
            lock (this)
            {
                request = ++requested;
                centred = centreOnPlayerId != null;
                requestedStart = start;
            }
            serverCalls = serverCalls.ContinueWith(t =>
            {
                ScoreBoard.Answer a = ScoreBoard.Query(name, start, count, centreOnPlayerId);
                lock (this)
                {
                    // An answer to a request that has since been replaced is dropped
                    if (request == requested)
                    {
                        answer = a;
                        answered = request;
                    }
                }
            }, TaskScheduler.Default);
        }

        // Start of the current window; -1 while a player-centred request has no answer yet
        public int GetGlobalIndex()
        {
            lock (this)
            {
                if (AnswerReady)
                    return answer.Start;
                return centred ? -1 : requestedStart;
            }
        }

        // The window start the board answered with, once it has answered
        public bool GlobalCorrectIndex(out int index)
        {
            lock (this)
            {
                bool ready = AnswerReady;
                index = ready ? answer.Start : 0;
                return ready;
            }
        }

        // Fills into with the answered rows in [start, start + count) and returns null, or returns why it cannot
        public string GetGlobalScores(int start, int count, List<ScoreRecord> into)
        {
            lock (this)
            {
                if (!AnswerReady)
                    return "Loading...";
                if (answer.Error != null)
                    return answer.Error;
                into.Clear();
                foreach (ScoreBoard.Row row in answer.Rows)
                {
                    if (row.Rank - 1 >= start && row.Rank - 1 < start + count)
                        into.Add(new ScoreRecord(row.Name, row.Score) { Rank = row.Rank, PlayerId = row.PlayerId });
                }
                return null;
            }
        }

    }
}
