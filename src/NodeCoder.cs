/*
 * Converts between non-negative integers and fixed-length base-26 strings, with 'A' as digit zero.
 * Digits are written least significant first and padded on the right with the zero character, and
 * StringToInt reads them back in that same order. The public constructor sets the length, and the
 * private one derives the zero character and the character one past the last digit.
 */
using System;
using System.Text;
using Siemens.Automation.ST4.Commons.Logging;

namespace SCHEMA.ST4.Index.Core
{
	/// <summary>
	/// Description of class NodeCoder
	/// </summary>
	public class NodeCoder
	{
    public readonly int ZeroInt = Convert.ToInt32('A');
    public readonly int CodeBase = 26;
    public readonly char ZeroChar;
    public readonly char MaxChar;

    public readonly int CharsLength = 5;
    /// <summary>
    /// -1 marks the limit as not yet computed, and MaxValue fills it with CodeBase to the power
    /// CharsLength on first read, for example 26^5 = 11,881,376 for length 5.
    /// </summary>
    private long maxValue = -1;
    public long MaxValue
    {
      get {
            if( maxValue == -1)
              return maxValue = (long)(Math.Pow(CodeBase, CharsLength));

            else
              return maxValue ;
          }
    }

    private NodeCoder()
    {
      ZeroChar = (char)ZeroInt;
      MaxChar = (char)(ZeroInt + CodeBase);
    }

    public NodeCoder(int charsLength)
      : this()
    {
      CharsLength = charsLength;
    }

    public string IntToString(int source)
    {
      if (source < 0 || source >= MaxValue)
      {
        SCHEMA.Commons.Logging.Log.Error(this.GetType(), "Can't create code for int value {0} while max value is {1}", source, MaxValue);
        throw new Messages.ConfigurationException("IS0019", source, MaxValue);
      }

      int counter = 0;
      StringBuilder result = new StringBuilder(CharsLength);
      while(source != 0)
      {
        // For 27 this appends 'B' (27 % 26 = 1), then 'B' again for 27 / 26 = 1, and padding gives
        // "BBAAA" at length 5, which StringToInt reads back as 1 + 1 × 26 = 27.
        result.Append(Convert.ToChar(source % CodeBase + ZeroInt));
        source /= CodeBase;
        counter++;
      }

      while (counter < CharsLength)
      {
        result.Append(ZeroChar);
        counter++;
      }

      return result.ToString();
    }

    public int StringToInt(string value)
    {
      int result = 0;
      int mult = 1;
      if (value == null || value.Length != CharsLength)
      {
        ProjectExceptions.IndexCoreAssertion ie =
          new ProjectExceptions.IndexCoreAssertion(ProjectExceptions.IndexCoreAssertion.Keys.ICAS0058);
        Logger.Log(this.GetType(), ie);
        throw ie;
      }

      for (int i = 0; i < CharsLength; i++)
      {
        result += mult * (Convert.ToInt32(value[i]) - ZeroInt);
        mult = mult * CodeBase;
      }

      return result;
    }
	}
}
