/*
 * Checks the request sent to the AI classifier and how its reply is parsed against the ledger's
 * allowed uses. Body round-trips the request through Json.Write and the deserializer, so the
 * assertions can cast to plain dictionaries and lists. Reply builds a reply with a reasoning item
 * followed by a message whose output_text parts end with a refusal part.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HouseholdLedger;
using Xunit;

public class AiTests
{
    static readonly List<string> Uses = new List<string> { "食費", "消耗品" };
    static Dictionary<string, object> Body() => (Dictionary<string, object>)Json.Serializer().DeserializeObject(Json.Write(AiClassifier.Request("gpt-5-mini", "洗剤とシャンプー", "くらし薬局", Uses)));
    static string Reply(string status, params string[] parts) => Json.Write(new { status, output = new object[] { new { type = "reasoning" }, new { type = "message", content = parts.Select(p => new { type = "output_text", text = p }).Concat(new[] { new { type = "refusal", text = "x" } }).ToArray() } } });

    [Fact]
    public void RequestOffersTheLedgersUsesAndKeepsTheTextInsideInput()
    {
        var body = Body();
        // The input field is itself a JSON string, so it is parsed a second time. The purchase
        // text and shop are expected there, and never in the instructions.
        var input = (Dictionary<string, object>)Json.Serializer().DeserializeObject((string)body["input"]);
        Assert.Equal("洗剤とシャンプー", input["purchase_content"]); Assert.Equal("くらし薬局", input["merchant"]);
        Assert.Equal(Uses, ((IEnumerable)input["allowed_categories"]).Cast<string>());
        Assert.DoesNotContain("洗剤", (string)body["instructions"]);
        var schema = (Dictionary<string, object>)((Dictionary<string, object>)((Dictionary<string, object>)body["text"])["format"])["schema"];
        var category = (Dictionary<string, object>)((Dictionary<string, object>)schema["properties"])["category"];
        // The enum lists the allowed uses in order, then an empty string, so the model may leave
        // the use blank.
        Assert.Equal(new[] { "食費", "消耗品", "" }, ((IEnumerable)category["enum"]).Cast<string>());
        Assert.Equal(false, body["store"]);
    }

    [Fact]
    public void ParseJoinsTextPartsAndAcceptsAnAllowedOrEmptyUse()
    {
        // The JSON object is split over two output_text parts, so parsing has to join them. A
        // 300-character reason is expected back cut to 250.
        var result = AiClassifier.ParseResponse(Reply("completed", "{\"category\":\"消耗品\",", "\"reason\":\"" + new string('あ', 300) + "\",\"confidence\":\"high\"}"), Uses);
        Assert.Equal("消耗品", result.category); Assert.Equal(250, result.reason.Length);
        // An empty category is accepted, and a null reason is expected to come back as an empty
        // string.
        Assert.Equal("", AiClassifier.ParseResponse(Reply("completed", "{\"category\":\"\",\"reason\":null,\"confidence\":\"low\"}"), Uses).reason);
    }

    [Theory]
    [InlineData("incomplete", "{\"category\":\"食費\",\"reason\":\"\",\"confidence\":\"high\"}", "完了していません")]
    [InlineData("completed", "{\"category\":\"外食\",\"reason\":\"\",\"confidence\":\"high\"}", "一致しない候補")]
    [InlineData("completed", "{\"category\":\"食費\",\"reason\":\"\",\"confidence\":\"sure\"}", "一致しない候補")]
    public void ParseRefusesAnUnfinishedReplyAndAnswersOutsideTheRules(string status, string text, string message)
    {
        // Cases: the status incomplete gives the 完了していません error. A category outside Uses, or a
        // confidence such as sure, gives the 一致しない候補 error.
        Assert.Contains(message, Assert.Throws<InvalidDataException>(() => AiClassifier.ParseResponse(Reply(status, text), Uses)).Message);
    }

    /// <summary>
    /// With no parts, the message holds only the refusal, and that must raise the 取得できませんでした error.
    /// </summary>
    [Fact]
    public void ParseRefusesAReplyWithoutText() => Assert.Contains("取得できませんでした", Assert.Throws<InvalidDataException>(() => AiClassifier.ParseResponse(Reply("completed"), Uses)).Message);
}
