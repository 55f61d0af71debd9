/*
 * Keeps an 8x8 Reversi position with its tile counts, applies moves with their flips, and chooses
 * computer moves by a budgeted search. Tile codes are 0 empty, 1 black and 2 white, so 3 minus a
 * colour is the opponent. Put flips each bracketed run through ReverseContiguous and
 * HasContiguousTiles before placing and passing the turn. DoMove calls FindBestMove, which
 * evaluates candidates in parallel through the recursive EvaluateMove on board copies and scores
 * leaves against one fixed, mirrored tile-weight table. Search settings and counters are static
 * and shared by every instance.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace ReversiLib
{
    public class ReferenceBoard : IBoard
    {
        private const int width = 8;
        private const int height = 8;

        /// <summary>
        /// The codes index _count and the scores array; 1 and 2 are needed for 3 - colour to give
        /// the opponent.
        /// </summary>
        private const int None = 0;
        private const int Black = 1;
        private const int White = 2;

        /// <summary>
        /// Indexed [x, y]; ToString walks y in the outer loop.
        /// </summary>
        private int[,] _tiles;

        private int _currentCol;

        /// <summary>
        /// Per-colour tile counts; slot 0 is unused. Black plus White always equals the occupied
        /// tiles, which lets EvaluateMove spot a full board cheaply.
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
        /// Exposes the internal array itself; writing through it bypasses _count.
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

        public ReferenceBoard()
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
        /// Copies both arrays so a search can play moves on the copy without touching oldBoard.
        /// </summary>
        private ReferenceBoard(ReferenceBoard oldBoard)
        {
            _currentCol = oldBoard._currentCol;
            _count = oldBoard._count.Clone() as int[];
            _tiles = oldBoard._tiles.Clone() as int[,];
        }

        public IBoard Clone()
        {
            return new ReferenceBoard(this);
        }

        /// <summary>
        /// Builds tileValues once, before ComputeBoardValues can run.
        /// </summary>
        static ReferenceBoard()
        {
            InitStaticEvaluationData();
        }

        /// <summary>
        /// Collects, in x-major order, each empty tile where some direction brackets opponent
        /// tiles; an empty result means the current player has to pass.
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
        /// Single-tile form of the FindValidMoves test; coordinates outside 0 to 7 throw from the
        /// array access.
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
        /// True when the ray from (x, y) along (xInc, yInc) passes at least one opponent tile and
        /// then hits a tile of the current colour. Example at the start, black to move, from (5, 4)
        /// going (-1, 0): (4, 4) is white, (3, 4) is black, so true.
        /// </summary>
        private bool HasContiguousTiles(int x, int y, int xInc, int yInc)
        {
            x = x + xInc;
            y = y + yInc;

            // An adjacent tile that is empty, own-coloured or off the board brackets nothing.
            if (x < 0 || x >= width || y < 0 || y >= height || _tiles[x, y] != (3 - _currentCol))
            {
                return false;
            }

            x = x + xInc;
            y = y + yInc;

            // Hitting an empty tile or the edge before an own tile means no bracket.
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
        /// Places a stone for the current player without validating it. Flipping runs before the
        /// stone is set and before the turn passes, since each bracket test reads _currentCol.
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

            _tiles[x, y] = _currentCol;
            _count[_currentCol]++;

            _currentCol = 3 - _currentCol;
        }

        /// <summary>
        /// Turns the opponent run in one direction to the mover's colour, but only when that run is
        /// closed by an own tile.
        /// </summary>
        private void ReverseContiguous(int x0, int y0, int xInc, int yInc)
        {
            var opponent = 3 - _currentCol;
            // Without this test, an open run ending at an empty tile or edge would be flipped too.
            if (!HasContiguousTiles(x0, y0, xInc, yInc))
            {
                return;
            }

            var x = x0 + xInc;
            var y = y0 + yInc;

            while (x >= 0 && x < width && y >= 0 && y < height && _tiles[x, y] == opponent)
            {
                // Each flip shifts one from the opponent's count to the mover's.
                _tiles[x, y] = 3 - _tiles[x, y];
                _count[_currentCol]++;
                _count[opponent]--;
                x += xInc;
                y += yInc;
            }
        }

        /// <summary>
        /// Hands the turn to the other colour when the current one has no move.
        /// </summary>
        public void Skip()
        {
            _currentCol = 3 - _currentCol;
        }

        #region Computer player functionality 

        /// <summary>
        /// Takes one computer turn: with no legal move it passes and returns (-1, -1) with skipped
        /// true, otherwise it plays the FindBestMove choice.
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
        /// A move's value seen by the player who made it; moves are ranked by ValueMe - ValueOther.
        /// </summary>
        private class EvaluationResult
        {
            public Position Move;
            public int ValueMe;
            public int ValueOther;
        }

        /// <summary>
        /// Large enough that a finished game outweighs any sum of tile weights.
        /// </summary>
        private const int Win = 1000000;


        /// <summary>
        /// Static and overwritten by SetDifficulty on every FindBestMove call.
        /// </summary>
        private static int MaxDiff = -9;
        private static int MaxOptions = 3;
        private static int Iterations = 2500;

        /// <summary>
        /// Maps a level to the search budget; 0, 1 and unknown levels search no further than the
        /// move itself. Level 0 also accepts up to five moves within 50 points of the best for the
        /// random pick.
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
                MaxDiff = -9;
                MaxOptions = 3;
            }
        }

        private static Random rnd = new Random();

        private static int iterationsCount;
        private static int maxDepth;

        /// <summary>
        /// Copies the 4x4 quarter into all four corners of the 8x8 table, so cell (0, 1) appears at
        /// (0, 1), (7, 1), (0, 6) and (7, 6).
        /// </summary>
        private static void InitStaticEvaluationData()
        {
            var quarterValues = new int[4, 4] 
            {
                { 100, -10, 10, 5 },
                { -10, -15, 1, 1 },
                { 10, 1, 1, 1 },
                { 5, 1, 1, 1 }
            };

            ReferenceBoard.tileValues = new int[8, 8];
            for (int i = 0; i < 4; i++)
            {
                for (int j = 0; j < 4; j++)
                {
                    ReferenceBoard.tileValues[i, j] = quarterValues[i, j];
                    ReferenceBoard.tileValues[7 - i, j] = quarterValues[i, j];
                    ReferenceBoard.tileValues[i, 7 - j] = quarterValues[i, j];
                    ReferenceBoard.tileValues[7 - i, 7 - j] = quarterValues[i, j];
                }
            }
        }

        private static int[,] tileValues;

        /// <summary>
        /// Evaluates all candidates in parallel, orders them best first by ValueMe - ValueOther,
        /// and returns a random one from the leading group. DoMove only calls it with at least one
        /// move.
        /// </summary>
        private Position FindBestMove(List<Position> moves, int difficulty)
        {
            SetDifficulty(difficulty);
            var sw = new Stopwatch();
            sw.Start();
            iterationsCount = 0;
            maxDepth = 0;
            List<EvaluationResult> results = new List<EvaluationResult>();
            // Each evaluation copies the board, so the shared state is the static counters plus
            // results, which is guarded by the lock.
            Parallel.ForEach(moves, (move) =>
            {
                EvaluationResult result = EvaluateMove(move, Iterations, 0);
                lock (results)
                {
                    results.Add(result);
                }
            });

            results.Sort((r1, r2) => (r2.ValueMe - r2.ValueOther).CompareTo(r1.ValueMe - r1.ValueOther));
            sw.Stop();

            // Grows n while the next result is within MaxDiff of the best and n is under
            // MaxOptions. Example with MaxDiff -9: differences 20, 15, 12 give n = 3, since -5 and
            // -8 are both within range.
            int n = 1;
            for (; n < results.Count; n++)
            {
                if (results[n].ValueMe - results[n].ValueOther
                    - results[0].ValueMe + results[0].ValueOther < MaxDiff
                    || n >= MaxOptions) break;
            }

            return results[rnd.Next(n)].Move;
        }


        /// <summary>
        /// Plays move on a copy and scores it for this board's current player. Game end scores plus
        /// or minus Win; with budget left each reply is searched recursively and the reply best for
        /// the replier is kept; otherwise the tile weights decide.
        /// </summary>
        private EvaluationResult EvaluateMove(Position move, int iterations, int depth)
        {
            Interlocked.Increment(ref iterationsCount);
            depth ++;
            if (depth > maxDepth)
            {
                maxDepth = depth;
            }
            
            var newBoard = new ReferenceBoard(this);
            newBoard.Put(move.X, move.Y);
            
            // With all 64 tiles filled no move can follow, so the game is scored at once.
            if (newBoard._count[Black] + newBoard._count[White] == width * height)
            {
                return GameOver(newBoard, move);
            }

            var newValidMoves = newBoard.FindValidMoves();
            bool skipped = false;
            // A passing opponent returns the turn to the mover; if neither side can move, the game
            // is over.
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
                    var tmpBoard = new ReferenceBoard(newBoard);
                    // Each reply gets an equal share of the budget minus one. Example: 2500 with 8
                    // replies gives 311 each; a share at or below 0 makes the child a leaf.
                    var result = tmpBoard.EvaluateMove(reply, iterations / newValidMoves.Count - 1, depth); 
                    // Results come from the replier's view, so the largest difference is the
                    // replier's best choice.
                    if (result.ValueMe - result.ValueOther > valueMe - valueOther)
                    {
                        valueMe = result.ValueMe;
                        valueOther = result.ValueOther;
                    }

                    // Once a reply wins outright for the replier, no other reply can score higher.
                    if (valueMe == Win)
                    {
                        break;
                    }
                }

                // With a pass the replier is the mover, so values are kept as they are; otherwise
                // they are swapped into the mover's view.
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
            
            // this board's _currentCol is still the mover, while newBoard has already switched
            // turns.
            return new EvaluationResult { Move = move, ValueMe = values[_currentCol], ValueOther = values[3 - _currentCol] };
        }

        /// <summary>
        /// Judges the final counts from the view of this board's current player, the mover, not
        /// board's current player.
        /// </summary>
        private EvaluationResult GameOver(ReferenceBoard board, Position move)
        {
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
        /// Sums the weight of every tile into its colour's slot; empty tiles land in slot 0, which
        /// EvaluateMove ignores.
        /// </summary>
        private int[] ComputeBoardValues()
        {
            var scores = new int[3];
            
            for (int i=0; i<width; i++)
            {
                for (int j=0; j<height; j++)
                {
                    scores[_tiles[i, j]] += tileValues[i, j];
                }
            }

            return scores;
        }
        #endregion
        #endregion

        /// <summary>
        /// Renders rows by y as X, O or . per tile, followed by the player to move.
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
