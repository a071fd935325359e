/*
 * Splits a reply string into trimmed chunks and finds the chunks that parse as invariant-culture
 * doubles: the first one, the first consecutive run, or every run. Chunk positions are mapped back
 * into the source so that the text before or after a chunk can be recovered. A static helper pulls
 * the first parsable number and its surrounding text out of any string.
 */
using System;
using System.Globalization;
using System.Text;
using System.Collections;

namespace Agilent.B1500.GpibInterface
{
	public class StringExtractor
	{
		public StringExtractor(string source) : this(source, null)
		{

		}

		public StringExtractor(string source, string delimiters)
		{
			// A null source becomes empty, which leaves exactly one empty chunk.
			source = source != null ? source : string.Empty;

			if (delimiters != null && delimiters.Length > 0)
			{
				// Line breaks are always added, and digits, signs, the decimal point and E/e are
				// dropped so that a number is never split; "," becomes "," plus CR and LF.
				delimiters = toValidDelimiters(delimiters + StringExtractor.newlineChars);
			}
			else
			{
				// With no delimiters, the whole source stays one chunk.
				delimiters = string.Empty;
			}

			this.source = source;
			this.delimiters = delimiters;
			chunks = splitString(source, delimiters);
		}

		private string toValidDelimiters(string delimiters)
		{
			StringBuilder valid = new StringBuilder();
			IList forbidden = StringExtractor.forbiddenDelimiters.ToCharArray();

			foreach (char t in delimiters.ToCharArray())
			{
				if (!forbidden.Contains(t))
				{
					valid.Append(t);
				}
			}

			return valid.ToString();
		}

		private string[] splitString(string str, string delimiters)
		{
			string[] chunks_ = delimiters.Length > 0 ? str.Split(delimiters.ToCharArray()) : new string[] { str };

			for (int i = 0; i < chunks_.Length; i++)
			{
				// Trimming lets padded fields parse; positions are later found by searching for
				// the trimmed text.
				chunks_[i] = chunks_[i].Trim();
			}

			return chunks_;
		}

		public string Source
		{
			get { return this.source; }
		}

		public string Delimiters
		{
			get { return this.delimiters; }
		}

		public string[] Chunks
		{
			get { return this.chunks; }
		}

		public int IndexOfNumericType
		{
			get
			{
				return searchIndexForNumericType(0);
			}
		}

		public int[] IndicesOfNumericType
		{
			get
			{
				return gatherIndicesForNumericType(0);
			}
		}

		public int[] ContinuousIndicesOfNumericType
		{
			get
			{
				return searchIndexBlockForNumericType(0);
			}
		}

		private int searchIndexForNumericType(int startIndex)
		{
			int index = -1;

			for (int i = startIndex; i < chunks.Length; i++)
			{
				try
				{
					double.Parse(chunks[i], CultureInfo.InvariantCulture);
					index = i;
				}
				catch (SystemException)
				{
					continue;
				}
				break;
			}

			return index;
		}

		/// <summary>
		/// Skips leading non-numeric chunks, then collects consecutive numeric ones until the next
		/// non-numeric chunk; for A,1,2,B,3 it returns 1 and 2.
		/// </summary>
		private int[] searchIndexBlockForNumericType(int startIndex)
		{
			ArrayList indexList = new ArrayList();

			for (int i = startIndex; i < chunks.Length; i++)
			{
				try
				{
					double.Parse(chunks[i], CultureInfo.InvariantCulture);
					indexList.Add(i);
				}
				catch (SystemException)
				{
					if (indexList.Count > 0)
					{
						break;
					}
				}
			}

			return (int[])indexList.ToArray(typeof(int)); 
		}

		/// <summary>
		/// Restarts the block search just past each block, so A,1,2,B,3 yields 1, 2 and 4.
		/// </summary>
		private int[] gatherIndicesForNumericType(int startIndex)
		{
			ArrayList indexList = new ArrayList();

			int i = startIndex;
			while (i < chunks.Length) 
			{
				int[] indices = searchIndexBlockForNumericType(i);
				
				if (indices.Length <= 0)
				{
					break;
				}

				indexList.AddRange(indices);
				i = indices[indices.Length - 1] + 1;
			}

			return (int[])indexList.ToArray(typeof(int));
		}

		public string GetPrefixStringAtIndex(int index)
		{
			string prefix = string.Empty;

			if (index >= 0 && index < chunks.Length)
			{
				int offset = seekPositionInSourceString(index);
				prefix = source.Substring(0, offset);
			}

			return prefix;
		}

		public string GetPostfixStringAtIndex(int index)
		{
			string postfix = string.Empty;

			if (index >= 0 && index < chunks.Length)
			{
				int offset = seekPositionInSourceString(index);
				postfix = source.Substring(offset + chunks[index].Length);
			}

			return postfix;
		}

		/// <summary>
		/// For each start from the left, tries the longest substring first, and the first one that
		/// parses wins; "VAL +1.5E-3 V" gives 0.0015, prefix VAL and postfix V, since the parse
		/// accepts surrounding spaces. Returns false with the ref values unchanged when nothing
		/// parses.
		/// </summary>
		public static bool ExtractNumber(string target, ref double value, ref string prefix, ref string postfix)
		{
			if (target == null || prefix == null || postfix == null)
			{
				throw new ArgumentNullException();
			}

			int first, last;
			bool extracted;
			for (first = 0; first < target.Length; first++)
			{
				for (last = target.Length; last > first; last--)
				{
					try
					{
						extracted = StringExtractor.ExtractNumber(target, first, last, ref value, ref prefix, ref postfix);
					}
					catch
					{
						continue;
					}

					return extracted;
				}
			}
			return false;
		}

		/// <summary>
		/// Advances through the source past each earlier chunk, so repeated text maps to the right
		/// occurrence.
		/// </summary>
		private int seekPositionInSourceString(int index) 
		{
			int srcIndex = 0;
			
			for (int i = 0; i < index; i++)
			{
				srcIndex = source.IndexOf(chunks[i], srcIndex);
				srcIndex += chunks[i].Length;
			}
			
			srcIndex = source.IndexOf(chunks[index], srcIndex);
			return srcIndex;
		}

		private static bool ExtractNumber(string target, int first, int last, ref double value, ref string prefix, ref string postfix)
		{
			// A failed parse throws here before any ref argument changes.
			value = double.Parse(target.Substring(first, last - first), CultureInfo.InvariantCulture);
			prefix = target.Substring(0, first).Trim();
			postfix = last < target.Length ? target.Substring(last, target.Length - last).Trim() : string.Empty;

			return true;
		}

		private readonly string source;

		private readonly string delimiters;

		private const string newlineChars = "\r\n";
		private const string whitespaceChars = "\t\v\f ";
		private const string forbiddenDelimiters = "0123456789+-.Ee";

		private readonly string[] chunks;

	}
}
