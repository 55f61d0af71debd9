/*
 * Holds an 8x8 Reversi position, applies moves with their flips, and picks computer moves with a
 * budgeted game-tree search. Tiles are stored as 0 for empty, 1 for black and 2 for white, so 3
 * minus a colour gives the other player. FindValidMoves and IsValidMove test the eight directions
 * through HasContiguousTiles, and Put flips through ReverseContiguous before it places the tile
 * and passes the turn. DoMove calls FindBestMove, which evaluates each legal move in parallel with
 * the recursive EvaluateMove on private copies and scores leaves with ComputeBoardValues against
 * static tile-weight tables. Difficulty settings and search counters are static, so every instance
 * shares them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace ReversiLib 
{
    public class Board : IBoard
    {
        /// <summary>
        /// Width and height are fixed at 8; the weight tables and the mirroring in
        /// InitStaticEvaluationData assume indices 0 to 7.
        /// </summary>
        private const int width = 8;
        private const int height = 8;

        /// <summary>
        /// Colour codes double as indices into _count and into the scores array of
        /// ComputeBoardValues; Black and White must stay 1 and 2 for the 3 - colour swap to work.
        /// </summary>
        private const int None = 0;
        private const int Black = 1;
        private const int White = 2;

        /// <summary>
        /// Indexed [x, y], column first; ToString prints one row per y.
        /// </summary>
        private int[,] _tiles;

        /// <summary>
        /// The colour whose turn it is; Put and Skip toggle it.
        /// </summary>
        private int _currentCol;

        /// <summary>
        /// Tile counts indexed by colour code; slot 0 is never updated. Put and ReverseContiguous
        /// keep Black plus White equal to the number of occupied tiles, which EvaluateMove uses to
        /// detect a full board.
        /// </summary>
        private int[] _count;

        public int Width
        {
            get { return width; }
        }

        public int Height
        {
            get { return height; }
        }

        /// <summary>
        /// Returns the live array, so a caller's writes change this board without updating _count.
        /// </summary>
        public int[,] Tiles
        {
            get { return _tiles; }
        }

        public int CurrentCol
        {
            get { return this._currentCol; }
        }

        public int[] Count
        {
            get { return _count; }
        }

        /// <summary>
        /// Sets up the standard four-tile start with black to move.
        /// </summary>
        public Board()
        {
            _tiles = new int[width, height];

            _count = new int[3];

            _tiles[3, 3] = White;
            _tiles[3, 4] = Black;
            _tiles[4, 3] = Black;
            _tiles[4, 4] = White;

            _count[Black] = 2;
            _count[White] = 2;

            _currentCol = Black;
        }

        /// <summary>
        /// Array.Clone on int arrays gives independent copies, so moves made on the copy leave
        /// oldBoard untouched; the search depends on this.
        /// </summary>
        private Board(Board oldBoard)
        {
            _currentCol = oldBoard._currentCol;
            _count = oldBoard._count.Clone() as int[];
            _tiles = oldBoard._tiles.Clone() as int[,];
        }

        public IBoard Clone()
        {
            return new Board(this);
        }

        /// <summary>
        /// Returns every empty tile from which at least one direction brackets opponent tiles for
        /// the current player, in x-major order; an empty list means that player must pass.
        /// </summary>
        public List<Position> FindValidMoves()
        {
            List<Position> validMoves = new List<Position>(10);

            for (int x = 0; x < width; x++)
            {
                for (int y = 0; y < height; y++)
                {
                    if (_tiles[x, y] == None)
                    {
                        // Short-circuiting stops at the first direction that brackets.
                        if (HasContiguousTiles(x, y, -1, 0)
                            || HasContiguousTiles(x, y, 1, 0)
                            || HasContiguousTiles(x, y, 0, -1)
                            || HasContiguousTiles(x, y, 0, 1)
                            || HasContiguousTiles(x, y, -1, -1)
                            || HasContiguousTiles(x, y, -1, 1)
                            || HasContiguousTiles(x, y, 1, -1)
                            || HasContiguousTiles(x, y, 1, 1)
                            )
                        {
                            validMoves.Add(new Position(x, y));
                        }
                    }
                }
            }

            return validMoves;
        }

        /// <summary>
        /// Same test as FindValidMoves for a single tile; x and y must be 0 to 7 or the array
        /// access throws.
        /// </summary>
        public bool IsValidMove(int x, int y)
        {
            return
                _tiles[x, y] == None &&
                (HasContiguousTiles(x, y, -1, 0)
                    || HasContiguousTiles(x, y, 1, 0)
                    || HasContiguousTiles(x, y, 0, -1)
                    || HasContiguousTiles(x, y, 0, 1)
                    || HasContiguousTiles(x, y, -1, -1)
                    || HasContiguousTiles(x, y, -1, 1)
                    || HasContiguousTiles(x, y, 1, -1)
                    || HasContiguousTiles(x, y, 1, 1)
                );
        }

        /// <summary>
        /// Reports whether stepping from (x, y) by (xInc, yInc) crosses one or more opponent tiles
        /// and then reaches a current-colour tile before any empty tile or edge. Example from the
        /// start with black to move: at (2, 3) going (1, 0), (3, 3) is white and (4, 3) is black,
        /// so it returns true.
        /// </summary>
        private bool HasContiguousTiles(int x, int y, int xInc, int yInc)
        {
            x = x + xInc;
            y = y + yInc;

            // The first neighbour must be an opponent tile; an own or empty tile directly adjacent
            // brackets nothing.
            if (x < 0 || x >= width || y < 0 || y >= height || _tiles[x, y] != (3 - _currentCol))
            {
                return false;
            }

            x = x + xInc;
            y = y + yInc;

            // An empty tile or the board edge ends the scan without a bracket.
            while (x >= 0 && x < width && y >= 0 && y < height && _tiles[x, y] != None)
            {
                if (_tiles[x, y] == _currentCol)
                {
                    return true;
                }

                x += xInc;
                y += yInc;
            }

            return false;
        }

        /// <summary>
        /// Applies a move for the current player without checking it, so callers pass only tiles
        /// that FindValidMoves or IsValidMove accept. All eight directions flip before the tile is
        /// placed and before the colour changes, because ReverseContiguous tests and flips relative
        /// to _currentCol.
        /// </summary>
        public void Put(int x, int y)
        {
            ReverseContiguous(x, y, -1, 0);
            ReverseContiguous(x, y, 1, 0);
            ReverseContiguous(x, y, 0, -1);
            ReverseContiguous(x, y, 0, 1);
            ReverseContiguous(x, y, -1, -1);
            ReverseContiguous(x, y, -1, 1);
            ReverseContiguous(x, y, 1, -1);
            ReverseContiguous(x, y, 1, 1);

            // The placed tile adds one to the mover's count; flipped tiles were already counted in
            // ReverseContiguous.
            _tiles[x, y] = _currentCol;
            _count[_currentCol]++;

            _currentCol = 3 - _currentCol;
        }

        /// <summary>
        /// Flips the bracketed run in one direction only after HasContiguousTiles confirms it ends
        /// at an own tile. Runs in different directions share only the origin, so one direction's
        /// flips never change another direction's test.
        /// </summary>
        private void ReverseContiguous(int x0, int y0, int xInc, int yInc)
        {
            var opponent = 3 - _currentCol;
            if (!HasContiguousTiles(x0, y0, xInc, yInc))
            {
                return;
            }

            var x = x0 + xInc;
            var y = y0 + yInc;

            // The loop stops at the first own tile, which closes the run.
            while (x >= 0 && x < width && y >= 0 && y < height && _tiles[x, y] == opponent)
            {
                // Each flip moves one from the opponent's count to the mover's, so the total stays
                // the same.
                _tiles[x, y] = 3 - _tiles[x, y];
                _count[_currentCol]++;
                _count[opponent]--;
                x += xInc;
                y += yInc;
            }
        }

        /// <summary>
        /// Passes the turn without placing a tile, for a player with no valid move.
        /// </summary>
        public void Skip()
        {
            _currentCol = 3 - _currentCol;
        }

        #region Computer player functionality 

        /// <summary>
        /// Plays one computer turn for the current player. With no valid move it passes and returns
        /// (-1, -1) with skipped set; otherwise it plays and returns the move chosen by
        /// FindBestMove.
        /// </summary>
        public Position DoMove(out bool skipped, int difficulty)
        {
            var validMoves = FindValidMoves();

            if (validMoves.Count == 0)
            {
                skipped = true;
                Skip();
                return new Position(-1, -1);
            }

            var move = FindBestMove(validMoves, difficulty);

            Put(move.X, move.Y);
            skipped = false;

            return move;
        }

        /// <summary>
        /// A move's score from the view of the player who made it: ValueMe is that player's value,
        /// ValueOther the opponent's, and moves are ranked by the difference.
        /// </summary>
        private class EvaluationResult {
            public Position Move;
            public int ValueMe;
            public int ValueOther;
        }

        /// <summary>
        /// Win dwarfs any tile-weight sum, so a decided game outranks every heuristic score.
        /// Opening is the tile count up to which ComputeBoardValues uses the opening tables.
        /// </summary>
        private const int Win = 1000000;
        private const int Draw = 0;
        private const int Opening = 23;

        /// <summary>
        /// Static, so shared across instances and rewritten by SetDifficulty on each FindBestMove
        /// call.
        /// </summary>
        private static int MaxDiff = -5;
        private static int MaxOptions = 3;
        private static int Iterations = 2500;

        /// <summary>
        /// Iterations is the node budget handed to EvaluateMove; levels 0, 1 and unknown values
        /// give 0, which scores each move by the position right after it. Level 0 also widens the
        /// random pick to up to five moves within 50 points of the best.
        /// </summary>
        private void SetDifficulty(int difficulty)
        {
            switch (difficulty)
            {
                case 0: Iterations = 0; break;
                case 1: Iterations = 0; break;
                case 2: Iterations = 300; break;
                case 3: Iterations = 20000; break;
                case 4: Iterations = 200000; break;
                default: Iterations = 0; break;
            }

            if (difficulty == 0)
            {
                MaxDiff = -50;
                MaxOptions = 5;
            }
            else
            {
                MaxDiff = -5;
                MaxOptions = 3;
            }
        }

        /// <summary>
        /// Chooses among near-equal moves in FindBestMove.
        /// </summary>
        private static Random rnd = new Random();

        private static int iterationsCount;
        private static int maxDepth;

        /// <summary>
        /// Builds 8x8 weight tables by mirroring each 4x4 quarter into all four corners. The result
        /// is indexed [cornerTaken][progress]: cornerTaken 0 selects the empty-corner quarters
        /// split into opening and late game, and 1 uses the taken-corner quarter for both phases.
        /// </summary>
        private static void InitStaticEvaluationData()
        {
            var emptyCornerOpening = new int[4, 4]
            {
                { 100, -10, 5, 0 },
                { -10, -25, 0, 1 },
                { 5, 0, 1, 1 },
                { 0, 1, 1, 1 }
            };

            var emptyCornerLate = new int[4, 4]
            {
                { 100, -10, 10, 1 },
                { -10, -25, 1, 1 },
                { 10, 1, 1, 1 },
                { 1, 1, 1, 1 }
            };

            var takenCorner = new int[4, 4]
            {
                { 145, 5, 5, 5 },
                { 5, 1, 1, 1 },
                { 5, 1, 1, 1 },
                { 5, 1, 1, 1 }
            };

            var quarterValues = new int[2][][,]
            {
                new int[2][,] { emptyCornerOpening, emptyCornerLate },
                new int[2][,] { takenCorner, takenCorner }
            };

            Board.tileValues = new int[2][][,];
            for (int k = 0; k < 2; k++)
            {
                Board.tileValues[k] = new int[4][,];
                for (int l = 0; l < 2; l++)
                {
                    Board.tileValues[k][l] = new int[8, 8];

                    for (int i = 0; i < 4; i++)
                    {
                        for (int j = 0; j < 4; j++)
                        {
                            Board.tileValues[k][l][i, j] = quarterValues[k][l][i, j];
                            // Mirroring puts quarter cell (1, 1) at (1, 1), (6, 1), (1, 6) and (6,
                            // 6), so each quadrant reads its nearest corner as quarter index (0,
                            // 0).
                            Board.tileValues[k][l][7 - i, j] = quarterValues[k][l][i, j];
                            Board.tileValues[k][l][i, 7 - j] = quarterValues[k][l][i, j];
                            Board.tileValues[k][l][7 - i, 7 - j] = quarterValues[k][l][i, j];
                        }
                    }
                }
            }
        }

        private static int[][][,] tileValues;

        /// <summary>
        /// Fills tileValues before any instance is used, so ComputeBoardValues can read it
        /// directly.
        /// </summary>
        static Board()
        {
            InitStaticEvaluationData();
        }

        /// <summary>
        /// Scores every candidate in parallel, sorts best first by ValueMe - ValueOther, then picks
        /// at random among the leading results. moves must be non-empty, which DoMove ensures.
        /// </summary>
        private Position FindBestMove(List<Position> moves, int difficulty)
        {
            SetDifficulty(difficulty);
            var sw = new Stopwatch();
            sw.Start();
            iterationsCount = 0;
            maxDepth = 0;
            List<EvaluationResult> results = new List<EvaluationResult>();
            // Each EvaluateMove works on its own copy of the board, so threads share only the
            // static counters and the locked results list.
            Parallel.ForEach(moves, (move) =>
            {
                EvaluationResult result = EvaluateMove(move, Iterations, 0);
                // List<T>.Add is not safe for concurrent callers, hence the lock.
                lock (results)
                {
                    results.Add(result);
                }
            });

            results.Sort((r1, r2) => (r2.ValueMe - r2.ValueOther).CompareTo(r1.ValueMe - r1.ValueOther));
            sw.Stop();

            // n counts the leading results whose difference is no more than MaxDiff below the
            // best, capped at MaxOptions. Example with MaxDiff -5, MaxOptions 3 and sorted
            // differences 40, 38, 30: index 1 gives -2 and stays, index 2 gives -10 and stops, so
            // n is 2 and one of the top two is returned.
            int n = 1;
            for (; n < results.Count; n++)
            {
                if (results[n].ValueMe - results[n].ValueOther
                    - results[0].ValueMe + results[0].ValueOther < MaxDiff
                    || n >= MaxOptions) break;
            }

            // rnd.Next(n) yields an index from 0 to n-1.
            return results[rnd.Next(n)].Move;
        }


        /// <summary>
        /// Scores move for the player to move on this board by playing it on a copy. A finished
        /// game gives Win, -Win or Draw; a positive budget recurses over every reply and keeps the
        /// one best for whoever replies; otherwise ComputeBoardValues scores the resulting
        /// position.
        /// </summary>
        private EvaluationResult EvaluateMove(Position move, int iterations, int depth)
        {
            // Interlocked keeps the counter shared by parallel threads consistent.
            Interlocked.Increment(ref iterationsCount);
            depth++;
            if (depth > maxDepth)
            {
                maxDepth = depth;
            }

            var newBoard = new Board(this);
            newBoard.Put(move.X, move.Y);

            // A full board ends the game without searching for moves.
            if (newBoard._count[Black] + newBoard._count[White] == width * height)
            {
                return GameOver(newBoard, move);
            }

            var newValidMoves = newBoard.FindValidMoves();
            bool skipped = false;
            // If the opponent cannot move, the turn passes back to the mover; if the mover cannot
            // move either, the game is over.
            if (newValidMoves.Count == 0)
            {
                newBoard.Skip();
                newValidMoves = newBoard.FindValidMoves();
                if (newValidMoves.Count == 0)
                {
                    return GameOver(newBoard, move);
                }
                skipped = true;
            }

            if (iterations > 0)
            {
                int valueMe = -Win;
                int valueOther = Win;
                foreach (var reply in newValidMoves)
                {
                    var tmpBoard = new Board(newBoard);
                    // The budget is split evenly among replies, less one for this node. Example:
                    // 300 with 10 replies gives each 29; once a share reaches 0 or below, the
                    // child scores its position with ComputeBoardValues.
                    var result = tmpBoard.EvaluateMove(reply, iterations / newValidMoves.Count - 1, depth);
                    // Child results are from the replier's view, so this keeps the reply with the
                    // highest difference for the replier.
                    if (result.ValueMe - result.ValueOther > valueMe - valueOther)
                    {
                        valueMe = result.ValueMe;
                        valueOther = result.ValueOther;
                    }

                    // A reply that wins for the replier cannot be beaten, so the remaining replies
                    // are skipped.
                    if (valueMe == Win)
                    {
                        break;
                    }
                }

                // After a pass the replier is the mover again, so the result already has the
                // mover's view; otherwise ValueMe and ValueOther are swapped back to the mover's
                // view.
                if (skipped)
                {
                    return new EvaluationResult { Move = move, ValueMe = valueMe, ValueOther = valueOther };
                }
                else
                {
                    return new EvaluationResult { Move = move, ValueMe = valueOther, ValueOther = valueMe };
                }
            }

            var values = newBoard.ComputeBoardValues();

            // Read with this board's _currentCol, the player who made move, because newBoard has
            // already passed the turn.
            return new EvaluationResult { Move = move, ValueMe = values[_currentCol], ValueOther = values[3 - _currentCol] };
        }

        /// <summary>
        /// Compares counts from the view of this board's current player, who made the move, rather
        /// than board's own current player.
        /// </summary>
        private EvaluationResult GameOver(Board board, Position move)
        {
            if (board._count[_currentCol] == board._count[3 - _currentCol])
            {
                return new EvaluationResult { Move = move, ValueMe = Draw, ValueOther = Draw };
            }

            if (board._count[_currentCol] > board._count[3 - _currentCol])
            {
                return new EvaluationResult { Move = move, ValueMe = Win, ValueOther = -Win };
            }
            else
            {
                return new EvaluationResult { Move = move, ValueMe = -Win, ValueOther = Win };
            }
        }

        #region Evaluation

        /// <summary>
        /// Adds each tile's weight to the slot of its colour, one quadrant at a time; slot 0
        /// collects empty tiles and EvaluateMove does not read it. Each quadrant picks its table by
        /// whether its own corner is occupied, and all quadrants use the opening tables while at
        /// most Opening tiles are placed.
        /// </summary>
        private int[] ComputeBoardValues()
        {
            var scores = new int[3];
            // Example: 23 tiles on the board gives progress 0, 24 gives 1.
            int progress = _count[Black] + _count[White] <= Opening ? 0 : 1;
            int cornerTaken = _tiles[0, 0] == None ? 0 : 1;
            var tileDescr = tileValues[cornerTaken][progress];
            for (int i = 0; i < 4; i++)
            {
                for (int j = 0; j < 4; j++)
                {
                    scores[_tiles[i, j]] += tileDescr[i, j];
                }
            }

            cornerTaken = _tiles[7, 0] == None ? 0 : 1;
            tileDescr = tileValues[cornerTaken][progress];
            for (int i = 4; i < 8; i++)
            {
                for (int j = 0; j < 4; j++)
                {
                    scores[_tiles[i, j]] += tileDescr[i, j];
                }
            }

            cornerTaken = _tiles[0, 7] == None ? 0 : 1;
            tileDescr = tileValues[cornerTaken][progress];
            for (int i = 0; i < 4; i++)
            {
                for (int j = 4; j < 8; j++)
                {
                    scores[_tiles[i, j]] += tileDescr[i, j];
                }
            }

            cornerTaken = _tiles[7, 7] == None ? 0 : 1;
            tileDescr = tileValues[cornerTaken][progress];
            for (int i = 4; i < 8; i++)
            {
                for (int j = 4; j < 8; j++)
                {
                    scores[_tiles[i, j]] += tileDescr[i, j];
                }
            }

            return scores;
        }
        #endregion
        #endregion

        /// <summary>
        /// Prints rows top to bottom by y with X for black, O for white and . for empty, then names
        /// the player to move.
        /// </summary>
        public override string ToString()
        {
            var b = new StringBuilder();

            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    char ch;
                    switch (_tiles[x, y])
                    {
                        case Black: ch = 'X'; break;
                        case White: ch = 'O'; break;
                        default: ch = '.'; break;
                    }
                    b.Append(ch).Append(' ');
                }
                b.Append("\r\n");
            }
            b.AppendFormat("Current: {0}\r\n", _currentCol == Black ? "X" : "O");

            return b.ToString();
        }
    }
}
