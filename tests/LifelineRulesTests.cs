/*
 * Checks lifeline rules through VLifeline and LifelineConfig. A FIFTYFIFTY lifeline hides two
 * distinct wrong answers once and refuses a second use. A params document can mark a lifeline
 * reusable, or refused with a server message. LifelineConfig reads typed values from its
 * ParamsJson and returns the caller's default when the JSON does not parse.
 */
using System.Text.Json;
using WerWirdMillionaer.Domain.Lifelines;
using Xunit;

namespace WerWirdMillionaer.Tests;

public class LifelineRulesTests
{
    [Fact]
    public void FiftyFifty_DisablesTwoWrongAnswers_AndIsRejectedWhenUsedTwice()
    {
        var lifeline = new VLifeline("FIFTYFIFTY", 1, null);

        // The correct answer is passed in lower case but the disabled list is checked against
        // upper case, so Apply is expected to normalise the letter before choosing which answers
        // to hide.
        var first = lifeline.Apply('c');
        Assert.True(first.Accepted);
        Assert.Equal(2, first.DisableAnswers.Count);
        Assert.DoesNotContain('C', first.DisableAnswers);
        Assert.Equal(2, first.DisableAnswers.Distinct().Count());

        var second = lifeline.Apply('c');
        Assert.False(second.Accepted);
    }

    [Fact]
    public void MultiUseLifeline_CanBeAppliedAgain_AndServerCanRefuseOne()
    {
        var repeatable = new VLifeline("HINT", 2, JsonDocument.Parse("{\"multiUse\":true,\"disable\":1}"));
        Assert.True(repeatable.Apply('A').Accepted);
        Assert.True(repeatable.Apply('A').Accepted);

        var refused = new VLifeline("HINT", 3, JsonDocument.Parse("{\"accept\":false,\"message\":\"nein\"}"));
        var effect = refused.Apply('A');
        Assert.False(effect.Accepted);
        Assert.Equal("nein", effect.Message);
    }

    [Fact]
    public void LifelineConfig_ReadsTypedParams_AndFallsBackOnBadJson()
    {
        var config = new LifelineConfig { ParamsJson = "{\"accuracy\":0.5,\"multiUse\":1,\"name\":\"Oma\"}" };
        Assert.Equal(0.5, config.GetDouble("accuracy", 0.8));
        Assert.True(config.GetBool("multiUse", false));
        Assert.Equal("Oma", config.GetString("name", "x"));

        var broken = new LifelineConfig { ParamsJson = "{not json" };
        Assert.Equal(0.8, broken.GetDouble("accuracy", 0.8));
    }
}
