/*
 * Console prompts and progress bars behind IProgressHelper, used to collect answers interactively
 * and to show download progress. Each Ask method writes a prompt, reads a line or keys, and on
 * invalid input writes a carriage return and calls itself again, so a retry is recursion that
 * redraws the prompt over the same console line. Number prompts read key by key with echo off,
 * keeping only digits and handling backspace by hand, while digit, char and yes/no prompts take a
 * single key. Overloads with a default show it in brackets and return it on Enter. The logger is
 * used only for download messages.
 */
using System;
using System.Linq;
using System.Threading;
using Calriza.MachineSetup;
using log4net;

namespace Cybevex
{
  public class Utils : IProgressHelper
  {
    /// <summary>
    /// Receives the download start, result and error messages from DownloadWithProgress.
    /// </summary>
    private readonly ILog _log;

    /// <summary>
    /// The logger is required, and a null one throws at once, so _log never needs a null check
    /// later.
    /// </summary>
    public Utils(ILog log)
    {
      if (log == null)
        throw new ArgumentNullException("log");

      _log = log;
    }

    /// <summary>
    /// Never starts the download itself; it only reads the client's state, polling DownloadFinished
    /// every 20 ms and blocking the calling thread until that turns true.
    /// </summary>
    public bool DownloadWithProgress(MachineSetup.Utils.IDownloadClient client)
    {
      if (client == null)
        throw new ArgumentNullException("client");

      // The file name is unescaped for the log, so for example %20 is shown as a space.
      _log.DebugFormat("Preuzimam {0} na lokaciju {1}", client.Address, Uri.UnescapeDataString(client.FileName));

      using (var pb = new MachineSetup.Utils.ProgressBar())
      {
        while (!client.DownloadFinished)
        {
          // Dividing by 100 turns a percent such as 45 into 0.45, the fraction Report takes.
          pb.Report(client.PercentDone / 100d);
          Thread.Sleep(20);
        }
      }

      if (client.DownloadSuccessfull)
        _log.Debug("Preuzimanje završeno uspješno");
      else
        _log.Error("Preuzimanje nije uspjelo!");

      // The error message is logged apart from the success flag, so a failure that carries no
      // Error object logs only the generic line.
      if (client.Error != null)
        _log.ErrorFormat(client.Error.Message);

      // The result is the client's success flag, not whether Error is null.
      return client.DownloadSuccessfull;
    }

    /// <summary>
    /// Sweeps the bar up from 0 to 99, then back down from 99 to 1, and repeats until the callback
    /// returns true; the callback is polled after every step in both directions.
    /// </summary>
    public void ShowIndeterminateProgress(Func<bool> endProgressCallback)
    {
      using (var pb = new MachineSetup.Utils.ProgressBar())
      {
        for (var i = 0; i <= 100; i++)
        {
          pb.Report(i / 100d);
          Thread.Sleep(20);

          if (i >= 99)
          {
            // During the descent the callback is checked after each step, so a finish is noticed
            // within about 20 ms.
            for (var j = 99; j > 0; j--)
            {
              pb.Report(j / 100d);
              Thread.Sleep(20);

              if (endProgressCallback())
              {
                // This break leaves only the descent; the outer check below calls the callback
                // again, so it must keep returning true once it has done so.
                break;
              }
            }

            // After the reset the loop's own increment makes the next climb start at 1; since i
            // never reaches 100, the callback is the only way out.
            i = 0;
          }

          if (endProgressCallback() == true)
            break;
        }
      }
    }

    /// <summary>
    /// Shows the default in brackets and returns it when the answer is empty or null; with a null
    /// default only the question is written, without the ": " separator.
    /// </summary>
    public string AskQuestion(string question, string defaultValue)
    {
      if (question == null)
        throw new ArgumentNullException("question");

      Console.Write("{0}{1}", question, defaultValue == null ? string.Empty : "  [" + defaultValue + "]: ");
      var answ = Console.ReadLine();

      Console.Write("\r");

      return !string.IsNullOrEmpty(answ) ? answ : defaultValue;
    }

    /// <summary>
    /// Asks until the answer is not empty.
    /// </summary>
    public string AskQuestion(string question)
    {
      return AskQuestion(question, false);
    }

    /// <summary>
    /// With allowNulls true, whatever ReadLine gives is returned, including an empty string or null
    /// at end of input; with false, empty answers ask again.
    /// </summary>
    public string AskQuestion(string question, bool allowNulls)
    {
      Console.Write("{0} : ", question);
      var answ = Console.ReadLine();
      // At the end of the input no answer can come any more.
      if (answ == null && !allowNulls) throw new System.IO.EndOfStreamException();

      Console.Write("\r");

      // The retry passes false explicitly, so the no-empty rule keeps holding on every repeat.
      return string.IsNullOrEmpty(answ) && !allowNulls ? AskQuestion(question, false) : answ;
    }

    public int AskNumber(string question, int[] allowedValues)
    {
      int number;

      // The allowed values are joined with slashes, so {1, 2, 3} gives a prompt like "Question
      // (1/2/3): ".
      var q = string.Format("{0} ({1}): ", question, string.Join("/", allowedValues.ToList().Select(x => x.ToString()).ToArray()));
      Console.Write(q);

      string str = string.Empty;
      bool input = true;

      while (input)
      {
        // Reading with intercept true suppresses the console echo, so only the digits accepted
        // below ever appear on screen.
        var key = Console.ReadKey(true);

        // The range between '/' and ':' is exactly '0' to '9'; every other key except backspace
        // and Enter is ignored.
        if ((key.KeyChar > '/') && (key.KeyChar < ':'))
        {
          str += key.KeyChar.ToString();
          Console.Write(key.KeyChar);
        }

        // Char 8 is backspace; writing backspace, space, backspace erases the last echoed digit on
        // screen as well as from the buffer.
        if ((key.KeyChar == 8) && (str.Length > 0))
        {
          str = str.Substring(0, str.Length - 1);
          Console.Write(key.KeyChar);
          Console.Write(" ");
          Console.Write(key.KeyChar);
        }

        // Only Enter ends input; the loop keeps reading until it arrives.
        input = key.KeyChar != '\r';
      }

      Console.Write("\r");

      // An empty entry, or one too large for int such as 99999999999, fails to parse and the
      // prompt is simply shown again.
      if (!int.TryParse(str, out number))
        return AskNumber(question, allowedValues);

      if (allowedValues.ToList().Any(x => x == number) == false)
      {
        // Spaces as long as the prompt plus the typed digits blank the line before the list of
        // allowed values is printed.
        Console.Write(string.Empty.PadRight(q.Length + str.Length, ' '));
        Console.Write("\r");
        Console.WriteLine("Dozvoljene vrijednosti su {0}", string.Join(", ", allowedValues.ToList().Select(x => x.ToString()).ToArray()));
        return AskNumber(question, allowedValues);
      }

      Console.Write("\n");
      return number;
    }

    /// <summary>
    /// Both bounds are inclusive: with min 1 and max 10, 0 prints the minimum message and asks
    /// again, while 10 is accepted.
    /// </summary>
    public int AskNumber(string question, int minValue, int maxValue)
    {
      var q = string.Format("{0} (Min:{1}, Max:{2}): ", question, minValue, maxValue);
      Console.Write(q);

      var str = string.Empty;
      int number;
      var input = true;

      while (input)
      {
        var key = Console.ReadKey(true);

        if ((key.KeyChar > '/') && (key.KeyChar < ':'))
        {
          str += key.KeyChar.ToString();
          Console.Write(key.KeyChar);
        }

        if ((key.KeyChar == 8) && (str.Length > 0))
        {
          str = str.Substring(0, str.Length - 1);
          Console.Write(key.KeyChar);
          Console.Write(" ");
          Console.Write(key.KeyChar);
        }

        input = key.KeyChar != '\r';
      }

      Console.Write("\r");

      if (!int.TryParse(str, out number))
        return AskNumber(question, minValue, maxValue);

      if (number < minValue)
      {
        Console.Write(string.Empty.PadRight(q.Length + str.Length, ' '));
        Console.Write("\r");
        Console.WriteLine("Minimalna vrijednost je {0}", minValue);
        return AskNumber(question, minValue, maxValue);
      }

      if (number > maxValue)
      {
        Console.Write(string.Empty.PadRight(q.Length + str.Length, ' '));
        Console.Write("\r");
        Console.WriteLine("Maksimalna vrijednost je {0}", maxValue);
        return AskNumber(question, minValue, maxValue);
      }

      Console.Write("\n");
      return number;
    }

    /// <summary>
    /// Enter with no digits returns the default as it is, even when it is not among allowedValues.
    /// </summary>
    public int AskNumber(string question, int[] allowedValues, int defaultValue)
    {
      int number;

      if (question == null) throw new ArgumentNullException("question");
      if (allowedValues == null) throw new ArgumentNullException("allowedValues");

      var q = string.Format("{0} ({1})  [{2}]: ", question, string.Join("/", allowedValues.ToList().Select(x => x.ToString()).ToArray()), defaultValue);
      Console.Write(q);

      var input = true;
      var str = string.Empty;

      while (input)
      {
        var key = Console.ReadKey(true);

        if ((key.KeyChar > '/') && (key.KeyChar < ':'))
        {
          str += key.KeyChar.ToString();
          Console.Write(key.KeyChar);
        }

        if ((key.KeyChar == 8) && (str.Length > 0))
        {
          str = str.Substring(0, str.Length - 1);
          Console.Write(key.KeyChar);
          Console.Write(" ");
          Console.Write(key.KeyChar);
        }

        input = key.KeyChar != '\r';
      }

      Console.Write("\r");

      if (string.IsNullOrEmpty(str))
      {
        return defaultValue;
      }

      if (!int.TryParse(str, out number))
        return AskNumber(question, allowedValues, defaultValue);

      if (allowedValues.ToList().Any(x => x == number) == false)
      {
        Console.Write(string.Empty.PadRight(q.Length + str.Length, ' '));
        Console.Write("\r");
        Console.WriteLine("Dozvoljene vrijednosti su {0}", string.Join(", ", allowedValues.ToList().Select(x => x.ToString()).ToArray()));
        return AskNumber(question, allowedValues, defaultValue);
      }

      return number;
    }

    /// <summary>
    /// As in the list variant, the default returned on a bare Enter is not checked against the
    /// range.
    /// </summary>
    public int AskNumber(string question, int minValue, int maxValue, int defaultValue)
    {
      int number;

      if (question == null) throw new ArgumentNullException("question");

      var q = string.Format("{0} (Min:{1}, Max:{2})  [{3}]: ", question, minValue, maxValue, defaultValue);
      Console.Write(q);

      var input = true;
      var str = string.Empty;

      while (input)
      {
        var key = Console.ReadKey(true);

        if ((key.KeyChar > '/') && (key.KeyChar < ':'))
        {
          str += key.KeyChar.ToString();
          Console.Write(key.KeyChar);
        }

        if ((key.KeyChar == 8) && (str.Length > 0))
        {
          str = str.Substring(0, str.Length - 1);
          Console.Write(key.KeyChar);
          Console.Write(" ");
          Console.Write(key.KeyChar);
        }

        input = key.KeyChar != '\r';
      }

      Console.Write("\r");

      if (string.IsNullOrEmpty(str))
      {
        Console.Write("\n");
        return defaultValue;
      }

      if (!int.TryParse(str, out number))
        return AskNumber(question, minValue, maxValue, defaultValue);

      if (number < minValue)
      {
        Console.Write(string.Empty.PadRight(q.Length + str.Length, ' '));
        Console.Write("\r");
        Console.WriteLine("Minimalna vrijednost je {0}", minValue);
        return AskNumber(question, minValue, maxValue, defaultValue);
      }

      if (number > maxValue)
      {
        Console.Write(string.Empty.PadRight(q.Length + str.Length, ' '));
        Console.Write("\r");
        Console.WriteLine("Maksimalna vrijednost je {0}", maxValue);
        return AskNumber(question, minValue, maxValue, defaultValue);
      }

      Console.Write("\n");
      return number;
    }

    /// <summary>
    /// Takes one key with no Enter, so only allowed values from 0 to 9 can ever be chosen.
    /// </summary>
    public int AskDigit(string question, int[] allowedValues)
    {
      int number;

      var q = string.Format("{0} ({1}): ", question, string.Join("/", allowedValues.ToList().Select(x => x.ToString()).ToArray()));
      Console.Write(q);

      var key = Console.ReadKey(true);

      if (String.IsNullOrEmpty(key.KeyChar.ToString()))
      {
        Console.Write("\r");
        return AskDigit(question, allowedValues);
      }

      // Letters, Enter and all other non-digit keys redraw the prompt without any message.
      if ((key.KeyChar < '0') || (key.KeyChar > '9'))
      {
        Console.Write("\r");
        return AskDigit(question, allowedValues);
      }

      if (!int.TryParse(key.KeyChar.ToString(), out number))
      {
        Console.Write("\r");
        return AskDigit(question, allowedValues);
      }

      if (allowedValues.ToList().Any(x => x == number) == false)
      {
        Console.Write("\r");
        Console.Write(string.Empty.PadRight(q.Length + key.ToString().Length, ' '));
        Console.Write("\r");
        Console.WriteLine("Dozvoljene vrijednosti su {0}", string.Join(", ", allowedValues.ToList().Select(x => x.ToString()).ToArray()));
        return AskDigit(question, allowedValues);
      }

      Console.Write(key.KeyChar);
      Console.Write("\n");
      return number;
    }

    /// <summary>
    /// Enter picks the default here, while any other non-digit key asks again.
    /// </summary>
    public int AskDigit(string question, int[] allowedValues, int defaultValue)
    {
      int number;

      if (question == null) throw new ArgumentNullException("question");
      if (allowedValues == null) throw new ArgumentNullException("allowedValues");

      var q = string.Format("{0} ({1})  [{2}]: ", question, string.Join("/", allowedValues.ToList().Select(x => x.ToString()).ToArray()), defaultValue);
      Console.Write(q);

      var key = Console.ReadKey(true);

      if (String.IsNullOrEmpty(key.KeyChar.ToString()))
      {
        Console.Write("\n");
        return defaultValue;
      }

      if (key.KeyChar == '\r')
      {
        Console.Write("\n");
        return defaultValue;
      }

      if ((key.KeyChar < '0') || (key.KeyChar > '9'))
      {
        Console.Write("\r");
        return AskDigit(question, allowedValues, defaultValue);
      }

      if (!int.TryParse(key.KeyChar.ToString(), out number))
      {
        Console.Write("\r");
        return AskDigit(question, allowedValues, defaultValue);
      }

      if (allowedValues.ToList().Any(x => x == number) == false)
      {
        Console.Write("\r");
        Console.Write(string.Empty.PadRight(q.Length + key.ToString().Length, ' '));
        Console.Write("\r");
        Console.WriteLine("Dozvoljene vrijednosti su {0}", string.Join(", ", allowedValues.ToList().Select(x => x.ToString()).ToArray()));
        return AskDigit(question, allowedValues, defaultValue);
      }

      Console.Write(key.KeyChar);
      Console.Write("\n");
      return number;
    }

    /// <summary>
    /// Only printable ASCII from '!' to '~' (codes 33 to 126) is taken, which rules out space and
    /// control keys; the match ignores case but the key is returned as typed, so with 'Y' allowed,
    /// typing 'y' returns 'y'.
    /// </summary>
    public char AskAsciiChar(string question, char[] allowedValues, bool allowNulls)
    {
      var q = string.Format("{0} ({1}): ", question, string.Join("/", allowedValues.ToList().Select(x => x.ToString()).ToArray()));
      Console.Write(q);

      var key = Console.ReadKey(true);

      if (key.KeyChar < '!' || key.KeyChar > '~')
      {
        Console.Write("\r");
        return AskAsciiChar(question, allowedValues, allowNulls);
      }

      if (allowedValues.ToList().Any(x => x.ToString().ToLower() == key.KeyChar.ToString().ToLower()) == false)
      {
        Console.Write("\r");
        Console.WriteLine("Dozvoljene vrijednosti su {0}", string.Join(", ", allowedValues.ToList().Select(x => x.ToString()).ToArray()));
        return AskAsciiChar(question, allowedValues, allowNulls);
      }

      Console.Write(key.KeyChar);
      Console.Write("\n");
      return key.KeyChar;
    }

    /// <summary>
    /// Enter returns the default without checking it against allowedValues; other keys follow the
    /// same rules as the overload above.
    /// </summary>
    public char AskAsciiChar(string question, char[] allowedValues, char defaultValue)
    {
      if (question == null) throw new ArgumentNullException("question");
      if (allowedValues == null) throw new ArgumentNullException("allowedValues");

      var q = string.Format("{0} ({1})  [{2}]: ", question, string.Join("/", allowedValues.ToList().Select(x => x.ToString()).ToArray()), defaultValue);
      Console.Write(q);

      var key = Console.ReadKey(true);

      if (String.IsNullOrEmpty(key.KeyChar.ToString()))
      {
        Console.Write("\n");
        return defaultValue;
      }

      if (key.KeyChar == '\r')
      {
        Console.Write("\n");
        return defaultValue;
      }

      if (key.KeyChar < '!' || key.KeyChar > '~')
      {
        Console.Write("\r");
        return AskAsciiChar(question, allowedValues, defaultValue);
      }

      if (allowedValues.ToList().Any(x => x.ToString().ToLower() == key.KeyChar.ToString().ToLower()) == false)
      {
        Console.Write("\r");
        Console.Write(string.Empty.PadRight(q.Length + key.ToString().Length, ' '));
        Console.Write("\r");
        Console.WriteLine("Dozvoljene vrijednosti su {0}", string.Join(", ", allowedValues.ToList().Select(x => x.ToString()).ToArray()));
        return AskAsciiChar(question, allowedValues, defaultValue);
      }

      Console.Write(key.KeyChar);
      Console.Write("\n");
      return key.KeyChar;
    }

    /// <summary>
    /// Any key other than the two answers redraws the prompt silently; the result is true only for
    /// the yes character, in either case.
    /// </summary>
    public bool AskYesNo(string question, char yes, char no)
    {
      Console.Write("{0} ({1}/{2}): ", question, yes, no);

      var key = Console.ReadKey(true);

      if (String.IsNullOrEmpty(key.KeyChar.ToString()))
      {
        Console.Write("\r");
        return AskYesNo(question, yes, no);
      }

      // Yes is compared through ToLower and no through an invariant case-insensitive comparison,
      // so 'N' and 'n' both count as no.
      if (key.KeyChar.ToString().ToLower() != yes.ToString().ToLower() && !String.Equals(key.KeyChar.ToString(), no.ToString(), StringComparison.InvariantCultureIgnoreCase))
      {
        Console.Write("\r");
        return AskYesNo(question, yes, no);
      }

      Console.Write(key.KeyChar);
      Console.Write("\n");
      return key.KeyChar.ToString().ToLower() == yes.ToString().ToLower();
    }

    /// <summary>
    /// The bracket shows yes or no according to answerIfAccept, and Enter returns that value.
    /// </summary>
    public bool AskYesNo(string question, char yes, char no, bool answerIfAccept)
    {
      Console.Write("{0} ({1}/{2})  [{3}]: ", question, yes, no, answerIfAccept ? yes : no);

      var key = Console.ReadKey(true);

      if (String.IsNullOrEmpty(key.KeyChar.ToString()))
      {
        Console.Write("\n");
        return answerIfAccept;
      }

      if (key.KeyChar == '\r')
      {
        Console.Write("\n");
        return answerIfAccept;
      }

      if (key.KeyChar.ToString().ToLower() != yes.ToString().ToLower() && !String.Equals(key.KeyChar.ToString(), no.ToString(), StringComparison.InvariantCultureIgnoreCase))
      {
        Console.Write("\r");
        return AskYesNo(question, yes, no, answerIfAccept);
      }

      Console.Write(key.KeyChar);
      Console.Write("\n");
      // The comparison is invariant and ignores case, so typing 'Y' when yes is 'y' returns true.
      return string.Equals(key.KeyChar.ToString(), yes.ToString(), StringComparison.InvariantCultureIgnoreCase);
    }
  }
}
