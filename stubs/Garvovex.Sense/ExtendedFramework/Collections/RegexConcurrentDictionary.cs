// Stand-in for the maker's shared framework: the matches of one regular expression, kept per input.
using System;
using System.Collections.Concurrent;
using System.Text.RegularExpressions;

namespace Garvovex.Sense.ExtendedFramework.Collections
{
    public interface IRegexConcurrentDictionary
    {
        /// <summary>The match of the input, computed on first use and kept.</summary>
        Match GetOrAdd(string input);
    }

    public class RegexConcurrentDictionary : IRegexConcurrentDictionary
    {
        private readonly Regex _regex;
        private readonly ConcurrentDictionary<string, Match> _matches = new ConcurrentDictionary<string, Match>(StringComparer.Ordinal);

        public RegexConcurrentDictionary(Regex regex)
        {
            _regex = regex ?? throw new ArgumentNullException(nameof(regex));
        }

        public Match GetOrAdd(string input) => _matches.GetOrAdd(input ?? string.Empty, _regex.Match);
    }
}
