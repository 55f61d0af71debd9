using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace ReversiLib
{
    // Játéktér
    public class TestBoard : IBoard
    {
        // Játék méretek
        const int width = 8, height = 8;
        // Játékmező egy cellájának lehetséges állapotai
        const int None = 0, Black = 1, White = 2;

        // A játék adatai
        int[,] _tiles;
        int _currentCol;
        int[] _count;

        // Lépések száma és mélysége a keresés futtatásánál
        static int iterationsCount, maxDepth;

        // Véletlenszám-generátor (kiválasztásnál használt)
        static Random rnd = new Random();

        // Minden lehetséges állapot értéke - tároló, amit csak egyszer tárolunk
        static int[][][,] tileValues;

        // Statikus inicializációs eljárás
        static TestBoard()
        {
            // alapértelmezett beállítások: közepes
            MaxDiff = -5;
            // These are static and shared by all boards. They are overwritten on every
            // FindBestMove call.
            MaxOptions = 3;
            Iterations = 2500;

            InitStaticEvaluationData();
        }

        // Játék méretei
        public int Width { get { return width; } }
        public int Height { get { return height; } }
        // Játékmező aktuális állapota
        public int[,] Tiles { get { return _tiles; } }
        // Aktuális lépő játékos
        public int CurrentCol { get { return _currentCol; } }
        // Bábuk száma játékosonként
        public int[] Count { get { return _count; } }

        // Kezdeti állapot
        public TestBoard()
        {
            // A játéktér létrehozása
            _tiles = new int[width, height];
            // A bábuk számának nyilvántartása
            // 0. elem a nincs cella
            _count = new int[3];

            // Kezdeti állapot
            _tiles[3, 3] = White;
            // The start position has the usual diagonal pattern, with Black moving first.
            _tiles[3, 4] = Black;
            _tiles[4, 3] = Black;
            _tiles[4, 4] = White;

            _count[Black] = 2;
            _count[White] = 2;

            _currentCol = Black;
        }

        // Játéktér másolása
        private TestBoard(TestBoard oldBoard)
        {
            _currentCol = oldBoard._currentCol;
            // Both arrays hold only ints, so Clone gives copies that are fully independent of the
            // source board.
            _count = oldBoard._count.Clone() as int[];
            _tiles = oldBoard._tiles.Clone() as int[,];
        }

        // Játéktér másolása
        public IBoard Clone() { return new TestBoard(this); }

        // Megkeresi az összes lehetséges lépést
        // Visszatérési érték: Lehetséges lépések helyei
        public List<Position> FindValidMoves()
        {
            // Tároló (lista) létrehozása
            List<Position> moves = new List<Position>(10);

            // The first array index is x, the same as in Put and IsValidMove.
            for (int i = 0; i < width; i++)
            {
                for (int j = 0; j < height; j++)
                {
                    // Csak üres helyet vizsgálunk
                    if (_tiles[i, j] == None)
                    {
                        // Minden lehetséges irányba ellenőrzés
                        if (HasContiguousTiles(i, j, -1, 0) ||
                                HasContiguousTiles(i, j, 1, 0) ||
                                HasContiguousTiles(i, j, 0, -1) ||
                                HasContiguousTiles(i, j, 0, 1) ||
                                HasContiguousTiles(i, j, -1, -1) ||
                                HasContiguousTiles(i, j, -1, 1) ||
                                HasContiguousTiles(i, j, 1, -1) ||
                                HasContiguousTiles(i, j, 1, 1))
                        {
                            // Ha találat van, berakjuk a tárolóba
                            moves.Add(new Position(i, j));
                        }
                    }
                }
            }

            // Végső értékként visszatérünk a tárolóval
            return (moves);
        }

        // Igaz, ha a megadott lépés érvényes az aktuális játékállásban
        public bool IsValidMove(int x, int y)
        {
            // Minden irányba lépések számának ellenőrzése
            return _tiles[x, y] == None &&
                (HasContiguousTiles(x, y, -1, 0) ||
                 HasContiguousTiles(x, y, 1, 0) ||
                 HasContiguousTiles(x, y, 0, -1) ||
                 HasContiguousTiles(x, y, 0, 1) ||
                 HasContiguousTiles(x, y, -1, -1) ||
                 HasContiguousTiles(x, y, -1, 1) ||
                 HasContiguousTiles(x, y, 1, -1) ||
                 HasContiguousTiles(x, y, 1, 1));
        }

        // Igaz, ha a megadott pozícióba az adott irányba besorolazva legalább 1 darab ellenfél esik
        // majd utána pedig egy saját bábú
        private bool HasContiguousTiles(int x, int y, int xInc, int yInc)
        {
            // Ellenfél bábui?
            x += xInc;
            y += yInc;

            // Ha kívül van a játéktéren, vagy nem ellenfél bábuja, visszatérünk false-al
            if (x < 0 || x >= width || y < 0 || y >= height || _tiles[x, y] != (3 - _currentCol))
                return false;

            // Végig lépünk a sorozat végéig, közben figyelve
            x += xInc;
            y += yInc;
            // The walk stops at the edge, or at the first empty cell or own piece, after one or
            // more opponent pieces.
            for (; x >= 0 && x < width && y >= 0 && y < height; x += xInc, y += yInc)
            {
                // Saját bábu?
                if (_tiles[x, y] == _currentCol)
                    return true;

                // Lyuk?
                if (_tiles[x, y] == None)
                    return false;
            }

            // Kiértünk a játéktérről saját bábu nélkül
            return false;
        }

        // Egy adott pontra lépés, a szomszédos bábuk felcserélése
        public void Put(int x, int y)
        {
            // The eight rays start at the same cell and never overlap, so flipping one cannot
            // change the check made for another.
            ReverseContiguous(x, y, -1, 0);
            ReverseContiguous(x, y, 1, 0);
            ReverseContiguous(x, y, 0, -1);
            ReverseContiguous(x, y, 0, 1);
            ReverseContiguous(x, y, -1, -1);
            ReverseContiguous(x, y, -1, 1);
            ReverseContiguous(x, y, 1, -1);
            ReverseContiguous(x, y, 1, 1);

            // The flips must run before the turn switches, because ReverseContiguous reads
            // _currentCol. Put does not check that the move is legal: an illegal spot gets a piece
            // and no flips.
            _tiles[x, y] = _currentCol;
            ++_count[_currentCol];

            // Lépett a másik játékos
            _currentCol = 3 - _currentCol;
        }

        // A szomszédos (ellenséges) bábuk lecserélése
        private void ReverseContiguous(int x0, int y0, int xInc, int yInc)
        {
            // The colors are 1 and 2, so 3 - c swaps them. This depends on Black and White keeping
            // those values.
            int opponentCol = 3 - _currentCol;

            // Csak akkor cserélünk fel bábukat,
            // ha folyamatosan ellenséges mezőkön keresztül végül saját mezőre ér a vizsgálat
            if (!HasContiguousTiles(x0, y0, xInc, yInc))
                return;

            for (int x = x0 + xInc, y = y0 + yInc;
                x >= 0 && x < width && y >= 0 && y < height && _tiles[x, y] == opponentCol;
                x += xInc, y += yInc)
            {
                // Each flip moves one piece from the opponent's count to the mover's count, so the
                // total stays the same.
                _tiles[x, y] = 3 - _tiles[x, y]; // bábu színének invertálása
                ++_count[_currentCol];
                --_count[opponentCol];
            }
        }
        // Ha nem tud az adott játékos lépni
        // Másik játékos következik
        public void Skip()
        {
            _currentCol = 3 - _currentCol;
        }

        // Ha a gép található a vezérlő előtt
        // Lehetséges lépések keresése
        // Gép lépése (majd értékeli és megkeresi a legjobb lehetséges lépést)
        public Position DoMove(out bool skipped, int difficulty)
        {
            // Lehetséges lépések keresése
            List<Position> moves = FindValidMoves();

            // Ha nincs lehetséges lépés, passzolunk és (-1, -1) pozícióval térünk vissza
            if (moves.Count == 0)
            {
                // A pass switches the turn and reports the position (-1, -1). The skipped flag
                // tells callers to ignore it.
                skipped = true;
                Skip();
                return new Position(-1, -1);
            }

            // Legjobb lépés megkeresése
            Position nextMove = FindBestMove(moves, difficulty);

            // Lépünk
            Put(nextMove.X, nextMove.Y);

            // Végül visszatérünk skipped = false értékkel és megkeresett legjobb lépéssel
            skipped = false;
            return nextMove;
        }

        // Nehézségi szint beállítása
        private void SetDifficulty(int difficulty)
        {
            // Nehézségi szint értéke
            switch (difficulty)
            {
                // Levels 0, 1 and any unknown value get no look-ahead: each move is scored only by
                // the static table.
                case 0:
                    Iterations = 0;
                    break;
                case 1:
                    Iterations = 0;
                    break;
                case 2:
                    Iterations = 300;
                    break;
                case 3:
                    Iterations = 20000;
                    break;
                case 4:
                    Iterations = 200000;
                    break;
                default:
                    Iterations = 0;
                    break;
            }

            // Lépések számának maximalizálása / minimalizálása
            // A legalacsonyabb szinten sokkal több lehetséges lépés kerül kiszámításra
            if (difficulty == 0)
            {
                // Level 0 allows up to 5 candidates within 50 points of the best, so it often
                // picks weaker moves.
                MaxDiff = -50;
                MaxOptions = 5;
            }
            else
            {
                MaxDiff = -5;
                MaxOptions = 3;
            }
        }

        // Érték
        const int Win = 1000000, Draw = 0;
        // Opening - Táblaegyezőség
        const int Opening = 23;

        // Különbség
        static int MaxDiff;
        // Lehetőségek száma
        static int MaxOptions;
        // Iterációk száma
        static int Iterations;

        // Inicializálja a a mezők (pontozási) értéktábláját
        static void InitStaticEvaluationData()
        {
            int[,] emptyCornerOpening = { { 100, -10, 5, 0 }, { -10, -25, 0, 1 }, { 5, 0, 1, 1 }, { 0, 1, 1, 1 } };
            int[,] emptyCornerLate = { { 100, -10, 10, 1 }, { -10, -25, 1, 1 }, { 10, 1, 1, 1 }, { 1, 1, 1, 1 } };
            int[,] takenCorner = { { 145, 5, 5, 5 }, { 5, 1, 1, 1 }, { 5, 1, 1, 1}, { 5, 1, 1, 1} };
            // The first index of quarterValues is corner empty (emptyCornerOpening, emptyCornerLate)
            // or corner occupied (takenCorner). The second index is the game phase.
            int[][][,] quarterValues = { new int[][,] { emptyCornerOpening, emptyCornerLate }, new int[][,] { takenCorner, takenCorner } };

            // Különböző esetekben meghatározza a mezők értékét a fenntiek szerint
            tileValues = new int[2][][,];
            for (int i=0; i<2; i++)
            {
                // Üres és foglalt sarok esetére külön-külön
                tileValues[i] = new int[4][,];
                for (int j=0; j<2; j++)
                {
                    // Kezdet és végjáték esetére külön tábla
                    tileValues[i][j] = new int[8, 8];
                    // Minden sarokba eső négyzetrészre ugyanaz az érték
                    for (int k=0; k<4; k++)
                    {
                        for (int l=0; l<4; l++)
                        {
                            // The 4x4 table is mirrored into all four quadrants, so for example
                            // [0,0], [7,0], [0,7] and [7,7] all get the corner value.
                            tileValues[i][j][k, l] = quarterValues[i][j][k, l];
                            tileValues[i][j][7 - k, l] = quarterValues[i][j][k, l];
                            tileValues[i][j][k, 7 - l] = quarterValues[i][j][k, l];
                            tileValues[i][j][7 - k, 7 - l] = quarterValues[i][j][k, l];
                        }
                    }
                }
            }
        }

        // Egy adott játékosnak meghatározza a lehetőségértékei (-jei a kiszámítás végén kapott lépés kiválasztására)
        private int[] ComputeBoardValues()
        {
            int[] value = new int[3];
            // Up to Opening (23) pieces on the board, the early-game table is used; after that,
            // the late table. Index 0 of value collects the weights of empty cells and is not read
            // by callers.
            int phase = _count[Black] + _count[White] <= Opening ? 0 : 1;
            // Each 4x4 quadrant is scored with the table matching whether its own corner is
            // occupied. An empty corner makes the cells next to it negative (-10, -25).
            int cornerTaken = _tiles[0, 0] == None ? 0 : 1;
            int[,] currentTileValues = tileValues[cornerTaken][phase];
            for (int k=0; k<4; k++)
            {
                for (int l=0; l<4; l++)
                {
                    value[_tiles[k, l]] += currentTileValues[k, l];
                }
            }

            cornerTaken = _tiles[7, 0] == None ? 0 : 1;
            currentTileValues = tileValues[cornerTaken][phase];
            for (int k = 4; k < 8; k++)
            {
                for (int l = 0; l < 4; l++)
                {
                    value[_tiles[k, l]] += currentTileValues[k, l];
                }
            }

            cornerTaken = _tiles[0, 7] == None ? 0 : 1;
            currentTileValues = tileValues[cornerTaken][phase];
            for (int k = 0; k < 4; k++)
            {
                for (int l = 4; l < 8; l++)
                {
                    value[_tiles[k, l]] += currentTileValues[k, l];
                }
            }

            cornerTaken = _tiles[7, 7] == None ? 0 : 1;
            currentTileValues = tileValues[cornerTaken][phase];
            for (int k = 4; k < 8; k++)
            {
                for (int l = 4; l < 8; l++)
                {
                    value[_tiles[k, l]] += currentTileValues[k, l];
                }
            }

            return value;
        }

        // Lehetséges lépések közül meghatározza, hogy melyik a legjobb választás
        private Position FindBestMove(List<Position> moves, int difficulty)
        {
            // Nehézségi szint beállítása
            SetDifficulty(difficulty);

            // Stopper - lépéshez szükséges idő méréséhez
            System.Diagnostics.Stopwatch stopWatch = new System.Diagnostics.Stopwatch();
            // The stopwatch is only started and stopped here. Its reading is never used, so the
            // timing has no effect on which move is chosen.
            stopWatch.Start();

            // Lépések száma és mélysége
            iterationsCount = 0;
            maxDepth = 0;

            // Lehetséges lépések értékelése - párhuzamosítva
            List<EvaluationResult> results = new List<EvaluationResult>();
            // Each move is evaluated on its own copy of the board, so parallel tasks only read
            // this board. The shared results list needs the lock because List is not thread-safe.
            Parallel.ForEach(moves, move => {
                // Deklarálás
                EvaluationResult result = EvaluateMove(move, Iterations, 0);
                lock (results)
                    results.Add(result);
            });

            // Rendezzük az eredményeket
            results.Sort((EvaluationResult r1, EvaluationResult r2) => (r2.ValueMe - r2.ValueOther).CompareTo(r1.ValueMe - r1.ValueOther));

            stopWatch.Stop();

            // Legjobb lépések kiválasztása
            int i = 1;
            // This counts the leading results whose margin is at most |MaxDiff| below the best,
            // capped at MaxOptions. For example, with margins 40, 37 and 30 and MaxDiff -5, i
            // becomes 2. The move is then picked at random between the top two.
            while (i< results.Count &&
                results[i].ValueMe - results[i].ValueOther - results[0].ValueMe + results[0].ValueOther >= MaxDiff &&
                i < MaxOptions)
                ++i;

            // Visszatérünk a legjobb lépéssel
            return results[rnd.Next(i)].Move;
        }

        // Lépés értékelése - kiértékelés
        private EvaluationResult EvaluateMove(Position move, int iterations, int depth)
        {
            // Számokkal a keresést tesszük
            System.Threading.Interlocked.Increment(ref iterationsCount);

            // Keresési mélység
            depth++;
            // This updates the shared depth record from every parallel branch.
            if (depth > maxDepth)
                maxDepth = depth;

            // Másolat készítése a játékállásról
            TestBoard boardCopy = new TestBoard(this);
            boardCopy.Put(move.X, move.Y);

            // Nyereség számítása - ha megtelt a tábla
            if (boardCopy._count[Black] + boardCopy._count[White] == width * height)
                return GameOver(boardCopy, move);

            // Következő lépések keresése
            List<Position> moves = boardCopy.FindValidMoves();

            // Innentől tekinjük a lépés kijátszottuknak, innentől visszatérünk a lépés EvaluationResult eredmény alapján
            bool skipped = false;

            // Végjáték vége, ha akkor egybeveszteük az ellenfél játékosával
            if (moves.Count == 0)
            {
                // The mover passes here. If the other side also has no move, the game is over.
                boardCopy.Skip();
                moves = boardCopy.FindValidMoves();
                if (moves.Count == 0)
                   return GameOver(boardCopy, move);

                skipped = true;
            }

            // Legjobb érték számítása
            // Ha a iterációk maradtak, folytatjuk a keresést
            if (iterations > 0)
            {
                int worst = Win;
                int best = -Win;

                // Gép lépései
                foreach (Position pos in moves)
                {
                    TestBoard replyBoard = new TestBoard(boardCopy);
                    // The remaining budget is split evenly among the replies. For example, 2500
                    // iterations over 10 replies leaves 249 for each one. Once a branch's budget
                    // drops to zero or below, that branch gets a static evaluation instead of a
                    // deeper search.
                    EvaluationResult result = replyBoard.EvaluateMove(pos, iterations / moves.Count - 1, depth);
                    // The child result is scored from the replying side's view, so this keeps the
                    // reply that is best for that side. The starting values Win/-Win give a margin
                    // of -2*Win, so the first reply always replaces them.
                    if (result.ValueMe - result.ValueOther > best - worst)
                    {
                        worst = result.ValueOther;
                        best = result.ValueMe;

                        // Optimalizálás - ha a legjobb érték megszerezhető, ne csináltuk feleslegesen tovább
                        if (best == Win)
                            break;
                    }
                }

                // Eredmény előkészítése
                return skipped ? new EvaluationResult() { Move = move, ValueMe = best, ValueOther = worst } :
                               new EvaluationResult() { Move = move, ValueMe = worst, ValueOther = best };
            }
            else
            // Nincs hátrébbi keresés - kiértékelés vége
            {
                // Rögtön számolom
                int[] values = boardCopy.ComputeBoardValues();

                // Eredmény előkészítése
                return new EvaluationResult() { Move = move, ValueMe = values[_currentCol], ValueOther = values[3 - _currentCol] };
            }
        }

        // Eredmény kiértékelés
        private EvaluationResult GameOver(TestBoard board, Position move)
        {
            // _currentCol is the side that made the move, so Win and -Win are scored from its
            // point of view.
            if (board._count[_currentCol] == board._count[3 - _currentCol])
                return new EvaluationResult() { Move = move, ValueMe = Draw, ValueOther = Draw };

            if (board._count[_currentCol] > board._count[3 - _currentCol])
                return new EvaluationResult() { Move = move, ValueMe = Win, ValueOther = -Win };
            else
                return new EvaluationResult() { Move = move, ValueMe = -Win, ValueOther = Win };
        }

        // String-re lefordítása a játéktérnek
        public override string ToString()
        {
            // Formázott string építő
            StringBuilder sb = new StringBuilder();

            // Formázott kiíratás a játszmáról - [col, row] formátumban
            for (int i = 0; i < height; i++)
            {
                // The first index is the column, so each printed line is one y row.
                for (int j = 0; j < width; j++)
                {
                    // Kiírjuk a játéktér aktuális állapotát
                    switch (_tiles[j, i])
                    {
                        case Black:
                            sb.Append("X ");
                            break;
                        case White:
                            sb.Append("O ");
                            break;
                        default:
                            sb.Append(". ");
                            break;
                    }
                }

                // Sortörés
                sb.Append("\r\n");
            }

            // Következő lépő játékos kiíratása
            sb.AppendFormat("Current: {0}\r\n", _currentCol == Black ? "X" : "O");

            // Visszatérés a kész formázott játszmával
            return sb.ToString();
        }

        // Lehetséges lépések értékelési eredményei - játékos + ellenfél (sötét + fehér)
        private class EvaluationResult
        {
            public Position Move;
            public int ValueMe;
            public int ValueOther;
        }
    }
}
