/*
 * Builds a fixed fallback variant response in code without any repository call. It has a 15-level
 * euro ladder from 50 to 1,000,000 and four lifelines with sort orders 1 to 4.
 */
using WerWirdMillionaer.Domain.Models;

namespace WerWirdMillionaer.Infrastructure
{
    public static class ActiveVariantDefaults
    {
        public static ActiveVariantResponse CreateGermanyClassic()
        {
            var amounts = new[]
            {
                50, 100, 200, 300, 500, 1000, 2000, 4000,
                8000, 16000, 32000, 64000, 125000, 500000, 1000000
            };

            var levels = new VariantLevelDto[amounts.Length];
            for (var i = 0; i < amounts.Length; i++)
            {
                levels[i] = new VariantLevelDto
                {
                    LevelIndex = i,
                    Amount = amounts[i],
                    IsSafety = i is 4 or 9 ? 1 : 0
                };
            }

            // Ok is true and Levels is non-empty, so this response also passes the check
            // ActiveVariantCache applies before caching.
            return new ActiveVariantResponse
            {
                Ok = true,
                Message = "default",
                Variant = new VariantDto
                {
                    Id = 0,
                    Name = "Germany Classic",
                    Key = "germany",
                    Currency = "€"
                },
                Levels = levels,
                Lifelines = new[]
                {
                    new LifelineDto{ LifelineCode="FIFTYFIFTY", SortOrder=1 },
                    new LifelineDto{ LifelineCode="PHONE", SortOrder=2 },
                    new LifelineDto{ LifelineCode="AUDIENCE", SortOrder=3 },
                    new LifelineDto{ LifelineCode="SWITCH", SortOrder=4 },
                }
            };
        }
    }
}
