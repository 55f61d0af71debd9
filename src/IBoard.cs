/*
 * Defines the board contract: reading state, checking and making moves, passing, choosing a
 * computer move, and copying.
 */
using System.Collections.Generic;

namespace ReversiLib
{
    // Interface
    public interface IBoard
    {
        // Játéktábla adatai
        int Width { get; }
        int Height { get; }
        /// <summary>
        /// In TestBoard, Tiles is indexed [x, y], with 0 for empty, 1 for Black and 2 for White.
        /// </summary>
        int[,] Tiles { get; }
        int CurrentCol { get; }
        int[] Count { get; }

        // Játéktábla értékeinek változtatása
        void Put(int x, int y);
        void Skip();
        bool IsValidMove(int x, int y);

        // Lehetséges lépések-keresése
        List<Position> FindValidMoves();
        // Játéktábla+lépések keltése
        Position DoMove(out bool skipped, int difficulty);
        IBoard Clone();
    }
}
