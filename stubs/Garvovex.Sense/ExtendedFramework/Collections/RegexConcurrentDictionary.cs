// Stand-in for the maker's shared framework: a thread-safe cache of the matches of one regular expression, by input.
using System.Collections.Concurrent;
using System.Text.RegularExpressions;

namespace Garvovex.Sense.ExtendedFramework.Collections
{
    public interface IRegexConcurrentDictionary
    {
        Match GetOrAdd(string input);
    }

    public class RegexConcurrentDictionary : IRegexConcurrentDictionary
    {
        private readonly Regex _regex;
        private readonly ConcurrentDictionary<string, Match> _matches = new ConcurrentDictionary<string, Match>();

        public RegexConcurrentDictionary(Regex regex)
        {
            _regex = regex;
        }

        public Match GetOrAdd(string input) => _matches.GetOrAdd(input ?? string.Empty, _regex.Match);
    }
}
