/*
 * Holds the board state and rules for a bubble-clearing game: a grid of Bubble objects, the score
 * and a stack of Undo snapshots. A game starts through StartGame, which either loads a level file
 * or seeds a random board, and both paths size the grid with InitGrid before any bubble is
 * spawned, because the grid sets the cell size, scale and LargeBubbles flag that spawning reads.
 * Play helpers collect same-coloured groups, let bubbles fall down their columns, close empty
 * columns sideways and score removals. The board and undo history go to and from a settings
 * dictionary as Undo strings, and the stack is written bottom first so reloading rebuilds it in
 * the same order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using BubblePop.Utils;
using BubblePop.Utils.Actions;
using Microsoft.Xna.Framework;
using Salad;

namespace BubblePop.GameModel
{
    public class GameModel : SaladGameComponent, IAppSettings
    {
        #region stats

        /// <summary>
        /// Group sizes in bubbles; MINIMAL_BUBBLE_TO_COMBO also sets how many seeded groups
        /// InitRandomGame asks for, on every difficulty.
        /// </summary>
        internal const int MINIMAL_BUBBLE_TO_DESTORY = 2;
        internal const int MINIMAL_BUBBLE_TO_COMBO = 10;
        internal const int MAX_BUBBLE_TYPES = 6;
        internal const int LEVEL_PACKS = 5;
        internal const int LEVELS_PER_PACK = 20;

        /// <summary>
        /// Board area in pixels; InitGrid fits the grid inside it, and cells are compared with
        /// DEFAULT_CELL_SIZE to derive the bubble scale.
        /// </summary>
        internal const int BOARD_RENDER_WIDTH = 1125;
        internal const int BOARD_RENDER_HEIGHT = 845;
        internal const float DEFAULT_CELL_SIZE = 50f;

        internal Grid BoardGrid = null;
        internal int BonusScore = 0;

        internal LevelData CurrentLevel;

        /// <summary>
        /// Flat level number across packs, with PackId counted from 1: pack 2, level 5 gives (2 -
        /// 1) * 20 + 5 = 25, and pack 1, level 1 gives 1.
        /// </summary>
        internal int CurrentLevelId
        {
            get
            {
                return (AppSettingsManager.AppSettings.PackId - 1) * LEVELS_PER_PACK + 
                    (AppSettingsManager.AppSettings.LevelId);
            }
        }

        internal int ClassicWidth;
        internal int ClassicHeight;


        internal float EMAScore = 0;
        internal bool GameInProgress = false;
        internal bool GameOver = false;
        public bool LargeBubbles = false;

        internal PlayerData PlayerData;

        internal int Score = 0;

        #endregion

        public GameModel(SaladGame game)
            : base(game)
        {
        }

        public readonly Vector2 GREED_POSITION = new Vector2(45, 903);

        /// <summary>
        /// Indexed [column, row], with row 0 at the top, since MoveDown packs bubbles toward the
        /// highest row. A null cell is empty. It starts as an empty 0x0 array so that loops over it
        /// do nothing before a game starts.
        /// </summary>
        internal Bubble[,] Bubbles = new Bubble[0, 0];
        internal int BubblesLevelTypes = 3;

        /// <summary>
        /// These defaults are overwritten by InitRandomGame for whichever difficulty is set, so
        /// they only matter if a random board is built without it.
        /// </summary>
        internal int DifficultySpawns = 10;
        internal GameDifficulty GameDifficulty = GameDifficulty.Hard;
        internal int MaxBubbleCount = 14;

        internal int MinBubbleCount = 10;

        /// <summary>
        /// Levels are played only when the BUBBLE_POP_STAR switch is on and the player has not
        /// chosen classic mode; every other case gives a random board.
        /// </summary>
        internal bool IsLevelMode
        {
            get
            {
                return !AppSettingsManager.AppSettings.ClassicMode && BubblePopGame.BUBBLE_POP_STAR;
            }
        }

        public Vector2 ScaleFactor = Vector2.One;


        /// <summary>
        /// Each entry is a full board snapshot with its score, and BoardFromUndo restores one.
        /// </summary>
        protected internal Stack<Undo> UndoStack = new Stack<Undo>();

        #region sessing/loading

        /// <summary>
        /// Both keys "Undo" and "BubbleGrid" must be present, because a missing key makes the
        /// dictionary indexer throw. Undo strings are pushed in the order they were saved, which is
        /// bottom of the stack first, so the last one saved ends up on top again.
        /// RemoveEmptyEntries drops the empty piece after the final "~", and an empty string adds
        /// no undos.
        /// </summary>
        public virtual void LoadSettings(Dictionary<string, object> dict)
        {
            string undoString = (string) dict["Undo"];
            
            foreach(String s in  undoString.Split(new String[]{"~"}, StringSplitOptions.RemoveEmptyEntries) )
            {
                UndoStack.Push(Undo.FromString(s));
            }

            
                // BoardFromUndo writes into the current Bubbles array and BoardGrid without
                // resizing them, so both must already cover the snapshot's width and height.
                Undo undo = Undo.FromString((string) dict["BubbleGrid"]);
                BoardFromUndo(undo);

        }

        public virtual void SaveSettings(Dictionary<string, object> dict)
        {
            // Enumerating a Stack yields the top item first, so Reverse puts the oldest snapshot
            // first. LoadSettings relies on that order when it pushes the entries back.
            List<string> undos = UndoStack.Reverse().Select(s => s.ToString()).ToList();

            StringBuilder sb = new StringBuilder();

            foreach (var undo in undos)
            {
                sb.Append(undo);
                sb.Append("~");
            }
            
            dict["Undo"] = sb.ToString();
            dict["BubbleGrid"] = BoardToUndo(BoardGrid, Bubbles, Score).ToString();
        }

        #endregion

        #region start game type management

        internal virtual void StartGame()
        {
            // Cleared first so a random game never keeps the LevelData of an earlier level.
            CurrentLevel = null;
            if (IsLevelMode)
            {
                StartLevel();
            }
            else
            {
                StartRandomGame();

            }
        }

        protected virtual void StartLevel()
        {
            CurrentLevel = LoadLevelFromFile();
            // The same "pack x level" key (for example "2x5") names the player's record here and
            // the level file in LoadLevelFromFile. A record is created and saved the first time a
            // level is opened, so PlayerData is never null afterwards.
            string key = string.Format("{0}x{1}", AppSettingsManager.AppSettings.PackId, AppSettingsManager.AppSettings.LevelId);
            if (!AppSettingsManager.AppSettings.PlayerInfo.ContainsKey(key))
            {
                AppSettingsManager.AppSettings.PlayerInfo[key] = new PlayerData();
                AppSettingsManager.SaveSettings();
            }
            PlayerData = AppSettingsManager.AppSettings.PlayerInfo[key];

            LoadLevel(CurrentLevel);
        }

        /// <summary>
        /// The grid takes the level's width and height, and every non-None code in BubbleGrid
        /// becomes a placed bubble at [i, j]. InitGrid has to run first because SpawnBubble reads
        /// BoardGrid positions, ScaleFactor and LargeBubbles.
        /// </summary>
        public void LoadLevel(LevelData levelData)
        {
            InitGrid(levelData.Width, levelData.Height);
            Bubbles = new Bubble[BoardGrid.Width,BoardGrid.Height];

            for (int i = 0; i < levelData.Width; i++)
            {
                for (int j = 0; j < levelData.Height; j++)
                {
                    if (levelData.BubbleGrid[i, j] != (int)BubbleType.None)
                    {
                        Bubbles[i, j] = SpawnBubble((BubbleType)levelData.BubbleGrid[i, j], i, j);
                    }
                }
            }
        }

        /// <summary>
        /// DrawMode's scale only takes part in choosing LargeBubbles; the stored ScaleFactor comes
        /// from the cell size alone. For example, a 56.25 cell with no DrawMode gives 1.125, so
        /// LargeBubbles is true and the scale becomes 0.5625. A 41.67 cell gives 0.833, so
        /// LargeBubbles is false and the scale stays 0.833.
        /// </summary>
        protected void CalculateScaleFactor(float cellSize)
        {
            if(DrawMode == null)
            {
                ScaleFactor = new Vector2(cellSize / DEFAULT_CELL_SIZE);
            }
            else
            {
                ScaleFactor = (new Vector2(cellSize / DEFAULT_CELL_SIZE)) * DrawMode.Scale;
            }

            if(ScaleFactor.X >= 1f)
            {
                LargeBubbles = true;
                // The halved scale goes with the "2x" asset paths that GetNameForBubbleType
                // returns while LargeBubbles is true.
                ScaleFactor = new Vector2(cellSize / DEFAULT_CELL_SIZE / 2);
            }else
            {
                LargeBubbles = false;
                ScaleFactor = new Vector2(cellSize / DEFAULT_CELL_SIZE);
                
            }
        }

        protected LevelData LoadLevelFromFile()
        {
            string path = Utils.Utils.LevelsPath;
            // Reads LevelsPath plus "<pack>x<level>.json" and deserializes it as LevelData, so
            // pack 2, level 5 reads "2x5.json".
            return Utils.Utils.JsonDeserializer<LevelData>(Utils.Utils.ReadTextFromFile(string.Format(path + "{0}x{1}.json", AppSettingsManager.AppSettings.PackId, AppSettingsManager.AppSettings.LevelId)));
        }

        /// <summary>
        /// The cell is the largest square that lets the whole grid fit both board limits. A 20x15
        /// board gives min(1125 / 20, 845 / 15) = min(56.25, 56.33) = 56.25, and a 27x20 board
        /// gives min(41.67, 42.25) = 41.67. The float parameters make these real divisions rather
        /// than integer ones.
        /// </summary>
        protected void InitGrid(float gridWidth, float gridHeight)
        {
            float cellSize = BOARD_RENDER_WIDTH / gridWidth;

            if ((BOARD_RENDER_HEIGHT / gridHeight) < cellSize)
            {
                cellSize = BOARD_RENDER_HEIGHT / gridHeight;
            }

            BoardGrid = new Grid((int)gridWidth, (int)gridHeight, cellSize);
            CalculateScaleFactor(cellSize);
        }

        /// <summary>
        /// Difficulty sets the board size, the number of colours, and the size range of the seeded
        /// same-colour groups that StartRandomGame plants before filling the rest at random.
        /// </summary>
        protected void InitRandomGame()
        {
            switch (GameDifficulty)
            {
                case GameDifficulty.Easy:
                    DifficultySpawns = MINIMAL_BUBBLE_TO_COMBO;
                    MinBubbleCount = 6;
                    MaxBubbleCount = 12;
                    BubblesLevelTypes = 4;

                    ClassicWidth = 20;
                    ClassicHeight = 15;
                    break;
                case GameDifficulty.Normal:
                    DifficultySpawns = MINIMAL_BUBBLE_TO_COMBO;
                    MinBubbleCount = 2;
                    MaxBubbleCount = 6;
                    BubblesLevelTypes = 4;

                    ClassicWidth = 27;
                    ClassicHeight = 20;
                    break;
                case GameDifficulty.Hard:
                    DifficultySpawns = MINIMAL_BUBBLE_TO_COMBO;
                    MinBubbleCount = 1;
                    MaxBubbleCount = 2;
                    BubblesLevelTypes = 5;

                    ClassicWidth = 27;
                    ClassicHeight = 20;
                    break;
                default:
                    // Any GameDifficulty value not handled above stops the game start with this
                    // exception.
                    throw new ArgumentOutOfRangeException();
            }

            InitGrid(ClassicWidth, ClassicHeight);
            // A fresh array with every cell null; StartRandomGame depends on this to tell free
            // cells from seeded ones.
            Bubbles = new Bubble[BoardGrid.Width, BoardGrid.Height];
        }

        /// <summary>
        /// Runs in three steps. First it plants DifficultySpawns same-colour groups, then it fills
        /// every cell still empty with a random colour, and last it fades every bubble in from
        /// opacity 0. The fill step leaves no null cell, so the final loop reaches all of them.
        /// </summary>
        protected virtual void StartRandomGame()
        {
            InitRandomGame();
            
            List<Point> dots = new List<Point>();
            int loopCounter = 0;
            for (int i = 0;i < DifficultySpawns; i++) {
                

                BubbleType bubbleType = RandBubbleType(BubblesLevelTypes);

                List<Bubble> b = new List<Bubble>();

                var firstBubble = new Point(RandomHelper.RandomIntNumber(0, BoardGrid.Width), RandomHelper.RandomIntNumber(0, BoardGrid.Height));
                // Grows a random cluster into b from a random cell; the cluster only becomes part
                // of the board if it is kept below.
                SpawnLevelDifficulty(b, bubbleType, firstBubble.X, firstBubble.Y, 0);

                // A cluster must be strictly larger than MinBubbleCount to be kept. On Hard (min
                // 1, max 2) only clusters of 2 pass, and on Easy (min 6, max 12) sizes 7 to 12
                // pass. A rejected cluster is thrown away, and the --i retries that slot.
                if (b.Count > MinBubbleCount)
                {
                    foreach (Bubble bubble in b)
                    {
                        dots.Add( new Point(bubble.X, bubble.Y));
                        Bubbles[bubble.X, bubble.Y] = bubble;
                        Bubbles[bubble.X, bubble.Y].Opacity = 0;
                    }
                }
                else
                {
                    --i;
                }


                loopCounter++;
                // Rejected clusters make i step back, so this counter caps the whole loop at 301
                // passes. After that the board may hold fewer groups than DifficultySpawns.
                if (loopCounter > 300)
                    break;
            }


            for (int i = 0; i < BoardGrid.Width; i++)
            {
                for (int j = 0; j < BoardGrid.Height; j++)
                {
                    if (Bubbles[i, j] == null)
                    {

                        var bubbleType = RandBubbleType(BubblesLevelTypes);

                        var s = SpawnBubble(bubbleType, i, j);
                        s.Opacity = 0;
                        Bubbles[i, j] = s;
                    }
                }
            }


            foreach (Bubble bubble in Bubbles)
            {
                // Each bubble gets its own random fade length of 1000 to 2500 ms, so the board
                // does not appear all at once.
                bubble.AddAction(new FadeIn(TimeSpan.FromMilliseconds(RandomHelper.GetRandomFloat(1000,2500))));
            }
        }
        #endregion


        
        /// <summary>
        /// Re-derives each bubble's texture name from its type, so a change to ShowShapesInBubbles
        /// or LargeBubbles shows up on the current board. Type and position are left untouched.
        /// </summary>
        public void RefreshBubblesShape()
        {
            if (Bubbles != null)
            {
                foreach (Bubble b in Bubbles)
                {
                    if (b != null)
                    {
                        b.Name = GetNameForBubbleType(b.Type);
                    }
                }
            }
        }

        #region game logic

        protected BubbleType RandBubbleType( int bubbleTypeCount)
        {
            // The lower bound of 1 keeps the result off the enum value 0. BubblesLevelTypes sets
            // the upper argument: for example 5 colours gives the call (1, 6).
            BubbleType result = (BubbleType)RandomHelper.RandomIntNumber(1, bubbleTypeCount + 1);
            return result;
        }

        /// <summary>
        /// Sets the texture name, board position and scale from the current grid state, so it must
        /// not be called before InitGrid.
        /// </summary>
        protected Bubble SpawnBubble(BubbleType type, int i, int j)
        {
            var newBubble = new Bubble(GetNameForBubbleType(type), i, j, type)
                                 {
                                     Position = BoardGrid.GetPositionAt(i, j),
                                     Scale = ScaleFactor,
                                     IsPlaced = true
                                 };

            return newBubble;
        }

        /// <summary>
        /// Random walk that collects new bubbles of one colour into bubbels. Cells outside the
        /// board, cells taken on the board and cells already in the list add nothing. Each of the
        /// four neighbours is tried only when a fresh random float from 0 to 1 exceeds 0.7.
        /// </summary>
        protected void SpawnLevelDifficulty(List<Bubble> bubbels, BubbleType bubbleType, int i, int j, int counter)
        {
            // With MinBubbleCount no larger than MaxBubbleCount, as every difficulty sets it, this
            // stops growth once MaxBubbleCount bubbles are collected. Each call adds at most one
            // bubble before this check, so a cluster never exceeds that count.
            if (bubbels.Count >= MinBubbleCount && bubbels.Count >= MaxBubbleCount)
                return;

            if (i < 0 || i >= BoardGrid.Width || j < 0 || j >= BoardGrid.Height)
                return;

            if (Bubbles[i, j] == null && !bubbels.Any(s=> s.X == i && s.Y == j))
            {
                bubbels.Add(SpawnBubble(bubbleType, i, j));
                ++counter;
            }

            // Recursion goes on even through a taken cell, so a cluster can wrap around existing
            // bubbles. It stops along a branch only at the board edge, at the size cap, or when
            // the random draw fails.
            if (RandomHelper.GetRandomFloat(0, 1) > 0.7f)
                SpawnLevelDifficulty(bubbels, bubbleType, i, j - 1, counter);
            if (RandomHelper.GetRandomFloat(0, 1) > 0.7f)
                SpawnLevelDifficulty(bubbels, bubbleType, i, j + 1, counter);
            if (RandomHelper.GetRandomFloat(0, 1) > 0.7f)
                SpawnLevelDifficulty(bubbels, bubbleType, i + 1, j, counter);
            if (RandomHelper.GetRandomFloat(0, 1) > 0.7f)
                SpawnLevelDifficulty(bubbels, bubbleType, i - 1, j, counter);
           
        }

        /// <summary>
        /// Flood fill over the four straight neighbours that gathers every bubble connected to
        /// pressedBubble with the same type into bubbles. A null cell or a different type ends that
        /// branch. The list doubles as the visited set, which keeps the recursion from revisiting a
        /// bubble.
        /// </summary>
        protected void GetBubleToDestroy(List<Bubble> bubbles, Bubble pressedBubble, BubbleType bubbleType)
        {
            if (pressedBubble == null)
                return;
            // Only the first call can reach a mismatch if bubbleType is the pressed bubble's own
            // type; deeper calls stop at neighbours of another colour here.
            if (bubbleType == pressedBubble.Type)
            {
                if (!bubbles.Contains(pressedBubble))
                    bubbles.Add(pressedBubble);
            }
            else
            {
                return;
            }

            //calculate for next nodes
            if (pressedBubble.X - 1 >= 0)
            {
                var left = Bubbles[pressedBubble.X - 1, pressedBubble.Y];
                if (!bubbles.Contains(left))
                {
                    GetBubleToDestroy(bubbles, left, bubbleType);
                }
            }

            if (pressedBubble.X + 1 < BoardGrid.Width)
            {
                var right = Bubbles[pressedBubble.X + 1, pressedBubble.Y];
                if (!bubbles.Contains(right))
                {
                    GetBubleToDestroy(bubbles, right, bubbleType);
                }
            }

            if (pressedBubble.Y - 1 >= 0)
            {
                var up = Bubbles[pressedBubble.X, pressedBubble.Y - 1];
                if (!bubbles.Contains(up))
                {
                    GetBubleToDestroy(bubbles, up, bubbleType);
                }
            }

            if (pressedBubble.Y + 1 < BoardGrid.Height)
            {
                var down = Bubbles[pressedBubble.X, pressedBubble.Y + 1];
                if (!bubbles.Contains(down))
                {
                    GetBubleToDestroy(bubbles, down, bubbleType);
                }
            }
        }

        /// <summary>
        /// Gravity over all columns. Each column is scanned from the bottom row up, and each empty
        /// cell takes the nearest bubble above it, which leaves the column packed at the bottom.
        /// Only X and Y are updated, not Position, and the returned list names the bubbles that
        /// changed cell.
        /// </summary>
        protected List<Bubble> MoveDown()
        {
            List<Bubble> movedBubbles = new List<Bubble>();
            for (int i = 0; i < BoardGrid.Width; i++)
            {
                for (int j = BoardGrid.Height - 1; j >= 0; j--)
                {
                    if (Bubbles[i, j] == null)
                    {
                        // The scan starts at k = j, but cell j is null there, so the first bubble
                        // found is always strictly above the gap.
                        for (int k = j; k >= 0; k--)
                        {
                            if (Bubbles[i, k] != null)
                            {
                                Bubbles[i, j] = Bubbles[i, k];
                                Bubbles[i, j].X = i;
                                Bubbles[i, j].Y = j;
                                Bubbles[i, k] = null;
                                movedBubbles.Add(Bubbles[i, j]);
                                break;
                            }
                        }
                    }
                }
            }
            return movedBubbles;
        }

        /// <summary>
        /// Same packing as MoveDown for a single column, for when only one column has lost bubbles.
        /// </summary>
        protected List<Bubble> MoveDownColumn(int column)
        {
            List<Bubble> movedBubbles = new List<Bubble>();
            for (int j = BoardGrid.Height - 1; j >= 0; j--)
            {
                if (Bubbles[column, j] == null)
                {
                    for (int k = j; k >= 0; k--)
                    {
                        if (Bubbles[column, k] != null)
                        {
                            Bubbles[column, j] = Bubbles[column, k];
                            Bubbles[column, j].X = column;
                            Bubbles[column, j].Y = j;
                            Bubbles[column, k] = null;
                            movedBubbles.Add(Bubbles[column, j]);
                            break;
                        }
                    }
                }
            }
            return movedBubbles;
        }

        /// <summary>
        /// A column counts as empty when its bottom cell is null, which holds for every empty
        /// column once MoveDown has packed the bubbles. For each empty column, from left to right,
        /// every column to its left moves one step right, so the gaps close toward the right and
        /// the empty space collects on the left.
        /// </summary>
        protected List<Bubble> MoveRight()
        {
            int y = BoardGrid.Height - 1;
            var movedBubbles = new List<Bubble>();
            for (int i = 0; i < BoardGrid.Width; i++)
            {
                if (Bubbles[i, y] == null)
                {
                    for (int k = i; k > 0; k--)
                    {
                        for (int j = 0; j < BoardGrid.Height; j++)
                        {
                            // A null source also copies across, which clears cells of column k
                            // that have nothing above them in column k - 1, so no stale bubble is
                            // left behind.
                            Bubbles[k, j] = Bubbles[k - 1, j];
                            if (Bubbles[k, j] != null)
                            {
                                Bubbles[k, j].X = k;
                                Bubbles[k, j].Y = j;
                                Bubbles[k - 1, j] = null;
                                movedBubbles.Add(Bubbles[k, j]);
                            }
                        }
                    }
                }
            }

            return movedBubbles;
        }

        /// <summary>
        /// Mirror of MoveRight. Columns are scanned from right to left, and for each one with an
        /// empty bottom cell every column to its right moves one step left, so the bubbles pack
        /// toward column 0.
        /// </summary>
        protected List<Bubble> MoveLeft()
        {
            int y = BoardGrid.Height - 1;
            var movedBubbles = new List<Bubble>();
            for (int i = BoardGrid.Width - 1; i >= 0; i--)
            {
                if (Bubbles[i, y] == null)
                {
                    for (int k = i; k < BoardGrid.Width - 1; k++)
                    {
                        for (int j = 0; j < BoardGrid.Height; j++)
                        {
                            Bubbles[k, j] = Bubbles[k + 1, j];
                            if (Bubbles[k, j] != null)
                            {
                                Bubbles[k, j].X = k;
                                Bubbles[k, j].Y = j;
                                Bubbles[k + 1, j] = null;
                                movedBubbles.Add(Bubbles[k, j]);
                            }
                        }
                    }
                }
            }

            return movedBubbles;
        }
        /// <summary>
        /// Gathers every bubble on the board of the given type, for example to act on all bubbles
        /// of one colour at once.
        /// </summary>
        protected List<Bubble> GetTypedBubbles(BubbleType type)
        {
            List<Bubble> bubbles = new List<Bubble>();
            foreach (Bubble b in Bubbles)
            {
                if (b != null)
                {
                    if (b.Type == type)
                    {
                        bubbles.Add(b);
                    }
                }
            }
            return bubbles;
        }

        /// <summary>
        /// Returns a plus-shaped area, not a square: bubbles in the same row or column as (x, y)
        /// and no more than radius cells from it, the centre included. For x = 5, y = 5, radius 2
        /// that covers columns 3 to 7 of row 5 and rows 3 to 7 of column 5, nine cells in all.
        /// </summary>
        protected List<Bubble> GetRadiusBubbles(int x, int y, int radius)
        {
            List<Bubble> bubbles = new List<Bubble>();
            for (int i = 0; i < Bubbles.GetLength(0); i++)
            {
                for (int j = 0; j < Bubbles.GetLength(1); j++)
                {
                    var bubble = Bubbles[i, j];
                    if (bubble != null)
                    {
                        if ((bubble.X == x || bubble.Y == y))
                        {
                            if (bubble.X <= x + radius && bubble.X >= x - radius && bubble.Y <= y + radius && bubble.Y >= y - radius)
                            {
                                bubbles.Add(bubble);
                            }
                        }
                    }
                }
            }
            return bubbles;
        }

        /// <summary>
        /// Matches on each bubble's own Y rather than the array index, so it depends on the move
        /// methods keeping X and Y in step with the cell.
        /// </summary>
        protected List<Bubble> GetRowBubbles(int row)
        {
            List<Bubble> bubbles = new List<Bubble>();
            for (int i = 0; i < Bubbles.GetLength(0); i++)
            {
                for (int j = 0; j < Bubbles.GetLength(1); j++)
                {
                    var bubble = Bubbles[i, j];
                    if (bubble != null && bubble.Y == row)
                    {
                        bubbles.Add(bubble);
                    }
                }
            }

            return bubbles;
        }

        /// <summary>
        /// Like GetRowBubbles, it filters on the bubble's stored X rather than the array column.
        /// </summary>
        protected List<Bubble> GetColumnBubbles(int column)
        {
            List<Bubble> bubbles = new List<Bubble>();
            for (int i = 0; i < Bubbles.GetLength(0); i++)
            {
                for (int j = 0; j < Bubbles.GetLength(1); j++)
                {
                    var bubble = Bubbles[i, j];
                    if (bubble != null && bubble.X == column)
                    {
                        bubbles.Add(bubble);
                    }
                }
            }
            return bubbles;
        }

        /// <summary>
        /// Lists every bubble still on the board; an empty list means the board is cleared.
        /// </summary>
        protected List<Bubble> GetAvailbleBubbles()
        {
            var bubbles = new List<Bubble>();

            for (int i = 0; i < Bubbles.GetLength(0); i++)
            {
                for (int j = 0; j < Bubbles.GetLength(1); j++)
                {
                    var bubble = Bubbles[i, j];
                    if (bubble != null)
                    {
                        bubbles.Add(bubble);
                    }
                }
            }

            return bubbles;
        }

        /// <summary>
        /// The score is 2 * n * n. For example, 3 bubbles give 18 and 10 give 200.
        /// </summary>
        protected int CountScores(int destroyedBubbles)
        {
            // Every explicit case gives the same value as the final line, so the result is 2 * n *
            // n for any count. For example, 12 bubbles fall through to 288 and a single bubble
            // would give 2.
            if (destroyedBubbles == 2)
                return 2 * 2 * 2;

            if (destroyedBubbles == 3)
                return 2 * 3 * 3;

            if (destroyedBubbles == 4)
                return 2 * 4 * 4;

            if (destroyedBubbles == 5)
                return 2 * 5 * 5;

            if (destroyedBubbles == 6)
                return 2 * 6 * 6;

            if (destroyedBubbles == 7)
                return 2 * 7 * 7;

            if (destroyedBubbles == 8)
                return 2 * 8 * 8;

            if (destroyedBubbles == 9)
                return 2 * 9 * 9;

            if (destroyedBubbles == MINIMAL_BUBBLE_TO_COMBO)
                return 2 * MINIMAL_BUBBLE_TO_COMBO * MINIMAL_BUBBLE_TO_COMBO;

            if (destroyedBubbles == 11)
                return 2 * 11 * 11;

            //extra bonus
            return 2 * destroyedBubbles * destroyedBubbles;
        }

        /// <summary>
        /// Maps a type to a texture path. The "blind" set is used while ShowShapesInBubbles is on,
        /// and each set has a "2x" variant picked when LargeBubbles is true. None, or any type not
        /// listed, throws, so callers pass only real colours.
        /// </summary>
        protected string GetNameForBubbleType(BubbleType type)
        {
            if (AppSettingsManager.AppSettings.ShowShapesInBubbles)
            {
                switch (type)
                {
                    case BubbleType.Blue:
                        if (!LargeBubbles)
                            return @"bubbles/blind/blue";
                        else
                            return @"bubbles/blind/2x/blue";
                    case BubbleType.Green:
                        if (!LargeBubbles)
                            return @"bubbles/blind/green";
                        else
                            return @"bubbles/blind/2x/green";
                    case BubbleType.Red:
                        if (!LargeBubbles)
                            return @"bubbles/blind/red";
                        else
                            return @"bubbles/blind/2x/red";
                    case BubbleType.Violet:
                        if (!LargeBubbles)
                            return @"bubbles/blind/violet";
                        else
                            return @"bubbles/blind/2x/violet";
                    case BubbleType.White:
                        if (!LargeBubbles)
                            return @"bubbles/blind/white";
                        else
                            return @"bubbles/blind/2x/white";
                    case BubbleType.Yellow:
                        if (!LargeBubbles)
                            return @"bubbles/blind/yellow";
                        else
                            return @"bubbles/blind/2x/yellow";
                    case BubbleType.LightBlue:
                        if (!LargeBubbles)
                            return @"bubbles/blind/lightblue";
                        else
                            return @"bubbles/blind/2x/lightblue";
                    case BubbleType.Orange:
                        if (!LargeBubbles)
                            return @"bubbles/blind/orange";
                        else
                            return @"bubbles/blind/2x/orange";
                    default:
                        throw new ArgumentOutOfRangeException();
                }
            }

            switch (type)
            {
                case BubbleType.Blue:
                    if (!LargeBubbles)
                        return @"bubbles/blue";
                    return @"bubbles/2x/blue";

                case BubbleType.Green:
                    if (!LargeBubbles)
                        return @"bubbles/green";
                    return @"bubbles/2x/green";
                case BubbleType.Red:
                    if (!LargeBubbles)
                        return @"bubbles/red";
                    return @"bubbles/2x/red";
                case BubbleType.Violet:
                    if (!LargeBubbles)
                        return @"bubbles/violet";
                    return @"bubbles/2x/violet";
                case BubbleType.White:
                    if (!LargeBubbles)
                        return @"bubbles/white";
                    return @"bubbles/2x/white";
                case BubbleType.Yellow:
                    if (!LargeBubbles)
                        return @"bubbles/yellow";
                    return @"bubbles/2x/yellow";
                case BubbleType.LightBlue:
                    if (!LargeBubbles)
                        return @"bubbles/lightblue";
                    return @"bubbles/2x/lightblue";
                case BubbleType.Orange:
                    if (!LargeBubbles)
                        return @"bubbles/orange";
                    return @"bubbles/2x/orange";
                default:
                    throw new ArgumentOutOfRangeException();
            }

        }


        /// <summary>
        /// Snapshot of the board as a grid of types plus the score, with None for empty cells, in
        /// the form that SaveSettings stores and BoardFromUndo reads back.
        /// </summary>
        protected Undo BoardToUndo(Grid boardGrid, Bubble[,] bubbles, int scores)
        {
            Undo undo = new Undo
                            {
                                Width = boardGrid.Width,
                                Height = boardGrid.Height,
                                BubblesTypes = new BubbleType[boardGrid.Width, boardGrid.Height]
                            };

            for (int i = 0; i < undo.Width; i++)
            {
                for (int j = 0; j < undo.Height; j++)
                {
                    if (bubbles[i, j] != null)
                    {
                        undo.BubblesTypes[i, j] = Bubbles[i, j].Type;
                    }
                    else
                    {
                        undo.BubblesTypes[i, j] = BubbleType.None;

                    }
                }
            }

            undo.Score = scores;

            return undo;
        }

        /// <summary>
        /// Restores a snapshot by reusing the Bubble objects already in each cell and creating new
        /// ones only where a cell was empty. Running actions are cleared and opacity, position,
        /// name, scale and type are reset, so a bubble caught mid-animation comes back whole. Cells
        /// that are None in the snapshot are set to null.
        /// </summary>
        protected internal void BoardFromUndo(Undo undo)
        {
            for (int i = 0; i < undo.Width; i++)
            {
                for (int j = 0; j < undo.Height; j++)
                {
                    if (undo.BubblesTypes[i, j] != BubbleType.None)
                    {
                        if (Bubbles[i, j] != null)
                        {
                            Bubbles[i, j].ClearAction();
                            Bubbles[i, j].Opacity = 1;
                            Bubbles[i, j].Scale = new Vector2(1);
                            Bubbles[i, j].X = i;
                            Bubbles[i, j].Y = j;
                            Bubbles[i, j].Position = BoardGrid.GetPositionAt(i, j);
                            Bubbles[i, j].Name = GetNameForBubbleType(undo.BubblesTypes[i, j]);
                            Bubbles[i, j].Scale = ScaleFactor;
                            Bubbles[i, j].Type = undo.BubblesTypes[i, j];
                        }
                        else
                        {
                            Bubbles[i, j] = SpawnBubble(undo.BubblesTypes[i, j], i, j);
                        }

                    }
                    else
                    {
                        Bubbles[i, j] = null;
                    }
                }
            }

            // EMAScore is set to the restored score as well, so both score fields agree after an
            // undo or a load.
            Score = undo.Score;
            EMAScore = Score;
        }

        #endregion
    }
}
