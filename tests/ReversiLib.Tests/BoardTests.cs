/*
 * Checks that Board, ReferenceBoard and TestBoard behave alike through the IBoard interface: start
 * position, legal-move search, flipping, passing, cloning, text output and the computer's move
 * choice. Each theory receives a board type from Boards and builds a fresh instance with Create.
 * Some positions are set up by calling Skip and Put in orders that a real game would not produce.
 * After a move, AssertCountsMatchTiles recounts the grid so that the running Count totals are
 * checked against the tiles themselves.
 */
using System;
using System.Collections.Generic;
using Xunit;
using ReversiLib;

namespace ReversiLib.Tests
{
    /// <summary>
    /// Every test runs against all three IBoard implementations. They stay in one class because
    /// DoMove sets static fields shared by all boards of a class, so these tests must not run in
    /// parallel.
    /// </summary>
    public class BoardTests
    {
        /// <summary>
        /// Each entry becomes one run of every theory marked with MemberData(nameof(Boards)).
        /// </summary>
        public static TheoryData<Type> Boards = new TheoryData<Type>
        {
            typeof(Board), typeof(ReferenceBoard), typeof(TestBoard)
        };

        private static IBoard Create(Type type)
        {
            // Activator.CreateInstance needs a public parameterless constructor on each listed
            // type.
            return (IBoard)Activator.CreateInstance(type);
        }

        private static int CountTiles(IBoard board, int colour)
        {
            int n = 0;
            // A foreach over a two-dimensional array visits all 64 cells, so this is a full
            // recount that does not depend on Count.
            foreach (int tile in board.Tiles)
            {
                if (tile == colour)
                {
                    n++;
                }
            }
            return n;
        }

        private static void AssertCountsMatchTiles(IBoard board)
        {
            Assert.Equal(CountTiles(board, 1), board.Count[1]);
            Assert.Equal(CountTiles(board, 2), board.Count[2]);
        }

        /// <summary>
        /// Black to move with D3, F3 and F5 (and F5 lets White take every black disc with C5).
        /// Row y = 3 holds O O O from D4 to F4, row y = 4 holds X O . O from D5 to G5.
        /// </summary>
        private static IBoard CreateTrapPosition(Type type)
        {
            // The sequence runs Skip so White moves, White plays F4 and flips E4, Skip again, then
            // White plays G5. That leaves D5 as Black's only disc.
            var board = Create(type);
            board.Skip();
            board.Put(5, 3);
            board.Skip();
            board.Put(6, 4);
            return board;
        }

        [Theory]
        [MemberData(nameof(Boards))]
        public void NewBoardHoldsTheStartPosition(Type type)
        {
            var board = Create(type);

            Assert.Equal(8, board.Width);
            Assert.Equal(8, board.Height);
            Assert.Equal(2, board.Tiles[3, 3]);
            Assert.Equal(1, board.Tiles[3, 4]);
            Assert.Equal(1, board.Tiles[4, 3]);
            Assert.Equal(2, board.Tiles[4, 4]);
            Assert.Equal(2, board.Count[1]);
            Assert.Equal(2, board.Count[2]);
            Assert.Equal(1, board.CurrentCol);
            AssertCountsMatchTiles(board);

            // Each square is written as a character plus a space, and rows end with CRLF. The
            // first line is row y = 0.
            string empty = ". . . . . . . . \r\n";
            string expected = empty + empty + empty
                + ". . . O X . . . \r\n"
                + ". . . X O . . . \r\n"
                + empty + empty + empty
                + "Current: X\r\n";
            Assert.Equal(expected, board.ToString());
        }

        [Theory]
        [MemberData(nameof(Boards))]
        public void ValidMovesAreTheSquaresThatFlip(Type type)
        {
            var board = Create(type);

            var moves = board.FindValidMoves();

            var expected = new List<Position>
            {
                new Position(3, 2), new Position(2, 3), new Position(5, 4), new Position(4, 5)
            };
            // The equal count, together with the Contains checks, means the move list holds no
            // extra or duplicate squares.
            Assert.Equal(expected.Count, moves.Count);
            Assert.All(expected, move => Assert.Contains(move, moves));
            for (int x = 0; x < 8; x++)
            {
                for (int y = 0; y < 8; y++)
                {
                    // IsValidMove must agree with FindValidMoves on every square, not only on the
                    // four expected ones.
                    Assert.Equal(moves.Contains(new Position(x, y)), board.IsValidMove(x, y));
                }
            }
            // Occupied, and an empty square whose line (E5, D4) has no black cap.
            Assert.False(board.IsValidMove(3, 3));
            Assert.False(board.IsValidMove(5, 5));
        }

        [Theory]
        [MemberData(nameof(Boards))]
        public void PutFlipsCappedLinesOnlyAndPassesTheTurn(Type type)
        {
            var board = Create(type);
            // The moves are Black C4, which flips D4, then White C3, which flips D4 back, then
            // Black D3, which flips D4 again. Before White's next move the count is 5 black to 2
            // white.
            board.Put(2, 3);
            board.Put(2, 2);
            board.Put(3, 2);
            Assert.Equal(2, board.CurrentCol);

            // White on E3 caps D3 against C3 and E4 against E5; D4 towards C5 is not capped.
            board.Put(4, 2);

            Assert.Equal(2, board.Tiles[4, 2]);
            Assert.Equal(2, board.Tiles[3, 2]);
            Assert.Equal(2, board.Tiles[4, 3]);
            Assert.Equal(1, board.Tiles[3, 3]);
            // After E3, Black keeps C4, D4 and D5, and White holds C3, D3, E3, E4 and E5.
            Assert.Equal(3, board.Count[1]);
            Assert.Equal(5, board.Count[2]);
            AssertCountsMatchTiles(board);
            Assert.Equal(1, board.CurrentCol);
            // Index 2 is row y = 2, the row that holds C3, D3 and E3.
            Assert.Equal(". . O O O . . . ", board.ToString().Split("\r\n")[2]);

            string before = board.ToString();
            // Skip only hands the turn over. The tiles and counts must stay as they were.
            board.Skip();
            Assert.Equal(2, board.CurrentCol);
            Assert.Equal(before.Replace("Current: X", "Current: O"), board.ToString());
            Assert.Equal(3, board.Count[1]);
        }

        [Theory]
        [MemberData(nameof(Boards))]
        public void ComputerPlaysALegalMoveAtEveryDifficulty(Type type)
        {
            for (int difficulty = 0; difficulty <= 4; difficulty++)
            {
                var board = Create(type);
                var moves = board.FindValidMoves();

                var move = board.DoMove(out bool skipped, difficulty);

                Assert.False(skipped);
                Assert.Contains(move, moves);
                Assert.Equal(1, board.Tiles[move.X, move.Y]);
                Assert.Equal(2, board.CurrentCol);
                // The start position has four discs, so one placed disc makes five. Flipped discs
                // change colour without changing this total.
                Assert.Equal(5, board.Count[1] + board.Count[2]);
            }
        }

        [Theory]
        [MemberData(nameof(Boards))]
        public void ComputerAgainstComputerPlaysToTheEnd(Type type)
        {
            var board = Create(type);
            int passes = 0;

            // Passes is reset by every real move, so two passes in a row end the loop. The
            // 130-turn limit keeps a faulty implementation from looping forever.
            for (int turn = 0; turn < 130 && passes < 2; turn++)
            {
                var moves = board.FindValidMoves();
                var move = board.DoMove(out bool skipped, 1);
                if (skipped)
                {
                    // The computer may pass only when the side to move had no legal move.
                    Assert.Empty(moves);
                    passes++;
                }
                else
                {
                    Assert.Contains(move, moves);
                    passes = 0;
                }
                AssertCountsMatchTiles(board);
            }

            Assert.Equal(2, passes);
            Assert.Empty(board.FindValidMoves());
        }

        [Theory]
        [MemberData(nameof(Boards))]
        public void ComputerWithNoMovePasses(Type type)
        {
            var board = CreateTrapPosition(type);
            // Black F5 flips E5. White C5 then caps D5, E5 and F5 against G5, which leaves Black
            // with no discs.
            board.Put(5, 4);
            board.Put(2, 4);
            Assert.Equal(0, board.Count[1]);
            string before = board.ToString();

            var move = board.DoMove(out bool skipped, 1);

            Assert.True(skipped);
            // Position(-1, -1) is what DoMove returns when it passes. The pass still hands the
            // turn to White.
            Assert.Equal(new Position(-1, -1), move);
            Assert.Equal(2, board.CurrentCol);
            Assert.Equal(before.Replace("Current: X", "Current: O"), board.ToString());
        }

        [Theory]
        [MemberData(nameof(Boards))]
        public void MovesOnACloneLeaveTheOriginal(Type type)
        {
            var board = Create(type);
            // D3 flips D4, giving 4 black and 1 white. On the copy, White C3 flips D4 back. DoMove
            // then adds one disc, so the copy holds 7 discs in total.
            board.Put(3, 2);
            string before = board.ToString();

            var copy = board.Clone();
            copy.Put(2, 2);
            copy.DoMove(out bool skipped, 1);

            Assert.Equal(before, board.ToString());
            Assert.Equal(4, board.Count[1]);
            Assert.Equal(1, board.Count[2]);
            Assert.Equal(2, board.CurrentCol);
            // A total of 7 also shows that the copy's DoMove did not pass.
            Assert.Equal(7, copy.Count[1] + copy.Count[2]);
        }

        [Fact]
        public void PositionIsWrittenAsColumnLetterAndRowDigit()
        {
            Assert.Equal("A1", new Position(0, 0).ToString());
            Assert.Equal("H8", new Position(7, 7).ToString());
            Assert.Equal("D3", new Position(3, 2).ToString());
        }

        [Theory]
        [MemberData(nameof(Boards))]
        public void ComputerChoosesByTheRules(Type type)
        {
            // A free corner: Black can take A1 by flipping B2.
            var board = Create(type);
            // Skip, White B2, Black C3, Skip: Black is to move, and B2 lies between A1 and C3.
            board.Skip();
            board.Put(1, 1);
            board.Put(2, 2);
            board.Skip();
            Assert.Equal(new Position(0, 0), board.DoMove(out bool skipped, 1));

            // The look-ahead sees that F5 lets White take every black disc with C5.
            board = CreateTrapPosition(type);
            for (int i = 0; i < 5; i++)
            {
                // Each call runs on a fresh clone, so every one of the five tries starts from the
                // same trap position.
                Assert.NotEqual(new Position(5, 4), board.Clone().DoMove(out skipped, 2));
            }

            // C5 ends the game in a win for White, though other moves score close to it statically.
            board = CreateTrapPosition(type);
            board.Put(5, 4);
            // After Black F5, White at difficulty 1 must choose C5, the move that leaves Black
            // with no discs.
            Assert.Equal(new Position(2, 4), board.DoMove(out skipped, 1));
        }
    }
}
