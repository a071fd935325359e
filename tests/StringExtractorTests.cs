/*
 * Checks StringExtractor through its public members: how a delimiter set is normalized, how a
 * string splits into trimmed chunks, which chunk indices hold numbers, what text surrounds a
 * chunk, and how ExtractNumber reports through ref arguments.
 */
using System;
using Agilent.B1500.GpibInterface;
using Xunit;

namespace GpibInterface.Tests
{
	public class StringExtractorTests
	{
		/// <summary>
		/// Newlines join every non-empty delimiter set; the characters of a number leave it. No set
		/// splits nothing, not even at white space.
		/// </summary>
		[Theory]
		[InlineData(",", ",\r\n")]
		[InlineData(";1+E.", ";\r\n")]
		[InlineData("", "")]
		[InlineData(null, "")]
		public void DelimitersKeepNumbersWhole(string delimiters, string expected)
		{
			// Space is never a delimiter here, so the outer spaces are trimmed and the inner one
			// stays inside the single chunk.
			StringExtractor extractor = new StringExtractor(" x y ", delimiters);

			Assert.Equal(expected, extractor.Delimiters);
			Assert.Equal(new string[] { "x y" }, extractor.Chunks);
		}

		[Fact]
		public void NumericIndicesFindTheFirstNumberTheRunAndEveryNumber()
		{
			StringExtractor extractor = new StringExtractor("a, 1,-2.5E1 ,b,3", ",");

			Assert.Equal(new string[] { "a", "1", "-2.5E1", "b", "3" }, extractor.Chunks);
			Assert.Equal(1, extractor.IndexOfNumericType);
			// The run starts at the first number and ends at "b", so index 4 counts only in the
			// full list.
			Assert.Equal(new int[] { 1, 2 }, extractor.ContinuousIndicesOfNumericType);
			Assert.Equal(new int[] { 1, 2, 4 }, extractor.IndicesOfNumericType);
		}

		[Fact]
		public void NoNumberGivesNoIndex()
		{
			StringExtractor extractor = new StringExtractor("a,b", ",");

			Assert.Equal(-1, extractor.IndexOfNumericType);
			Assert.Empty(extractor.IndicesOfNumericType);
		}

		[Fact]
		public void PrefixAndPostfixBelongToTheChunksOwnOccurrence()
		{
			StringExtractor extractor = new StringExtractor("1,x1,1,2", ",");

			// Chunk 2 is "1", which also appears at the start and inside "x1"; the prefix ends at
			// its own occurrence after the second comma.
			Assert.Equal("1,x1,", extractor.GetPrefixStringAtIndex(2));
			Assert.Equal(",2", extractor.GetPostfixStringAtIndex(2));
			// Index 4 lies past the last chunk, index 3, and yields an empty prefix.
			Assert.Equal(string.Empty, extractor.GetPrefixStringAtIndex(4));
		}

		[Theory]
		[InlineData("V=1.5E3A", true, 1500.0, "V=", "A")]
		[InlineData("none", false, -1.0, "p", "q")]
		[InlineData("", false, -1.0, "p", "q")]
		public void ExtractNumberTakesTheLongestNumberFirst(string target, bool found, double value, string prefix, string postfix)
		{
			// These sentinels show that a failed search leaves all three ref values as they were.
			double actual = -1;
			string actualPrefix = "p";
			string actualPostfix = "q";

			Assert.Equal(found, StringExtractor.ExtractNumber(target, ref actual, ref actualPrefix, ref actualPostfix));
			Assert.Equal(value, actual);
			Assert.Equal(prefix, actualPrefix);
			Assert.Equal(postfix, actualPostfix);
		}

		[Fact]
		public void ExtractNumberRejectsANullPrefix()
		{
			double value = 0;
			string prefix = null;
			string postfix = string.Empty;

			// A null prefix throws even though "1" holds a number.
			Assert.Throws<ArgumentNullException>(() => StringExtractor.ExtractNumber("1", ref value, ref prefix, ref postfix));
		}
	}
}
