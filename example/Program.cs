using System;
using ReversiLib;

namespace ReversiExample
{
    /// <summary>
    /// Plays Reversi on the console: the user is Black (X), the library's computer player is White
    /// (O). The only argument is the computer's difficulty, 0 to 4 (default 2).
    /// </summary>
    public class Program
    {
        private const int Black = 1;
        private const int White = 2;

        public static void Main(string[] args)
        {
            int difficulty = args.Length > 0 ? int.Parse(args[0]) : 2;
            var board = new Board();
            Console.Write(board);

            while (!IsOver(board))
            {
                if (board.CurrentCol == White)
                {
                    var reply = board.DoMove(out bool skipped, difficulty);
                    Console.WriteLine(skipped ? "White passes." : "White plays " + reply + ".");
                    Console.Write(board);
                    continue;
                }

                var moves = board.FindValidMoves();
                if (moves.Count == 0)
                {
                    Console.WriteLine("You have no legal move and pass.");
                    board.Skip();
                    continue;
                }

                Console.Write("Your move: ");
                string line = Console.ReadLine();
                if (line == null)
                {
                    return;
                }

                if (!TryParse(line, out Position move) || !board.IsValidMove(move.X, move.Y))
                {
                    Console.WriteLine("Not a legal move. Legal moves: " + string.Join(" ", moves));
                    continue;
                }

                board.Put(move.X, move.Y);
            }

            Console.WriteLine("Black (X): {0}, White (O): {1}", board.Count[Black], board.Count[White]);
            if (board.Count[Black] == board.Count[White])
            {
                Console.WriteLine("Draw.");
            }
            else
            {
                Console.WriteLine(board.Count[Black] > board.Count[White] ? "You win." : "White wins.");
            }
        }

        /// <summary>
        /// The game is over when neither the side to move nor the other side has a legal move.
        /// </summary>
        private static bool IsOver(IBoard board)
        {
            if (board.FindValidMoves().Count > 0)
            {
                return false;
            }

            var other = board.Clone();
            other.Skip();
            return other.FindValidMoves().Count == 0;
        }

        /// <summary>
        /// Reads a square as Position.ToString writes it, column letter then row digit, such as
        /// "D3" or "d3".
        /// </summary>
        private static bool TryParse(string text, out Position move)
        {
            text = text.Trim().ToUpperInvariant();
            move = new Position(-1, -1);
            if (text.Length != 2)
            {
                return false;
            }

            move = new Position(text[0] - 'A', text[1] - '1');
            return move.X >= 0 && move.X < 8 && move.Y >= 0 && move.Y < 8;
        }
    }
}
