using System.Collections.Specialized;
using ShadowBoardDesigner.Services;
using Xunit;

namespace ShadowBoardDesigner.Tests;

public class SmallRulesTests
{
    [Fact]
    public void ProfileKeysIgnoreCaseAndSurroundingSpaces()
    {
        var details = CustomerProjectDetails.Empty with { Company = "Werk", Contact = "ann@x", Email = "ann@x.de" };
        // Company, contact and email are all trimmed and compared without regard to case.
        var other = details with { Company = " WERK ", Contact = "  ANN@X ", Email = "Ann@X.de " };
        Assert.Equal(PersonalToolbarStore.Key(details), PersonalToolbarStore.Key(other));
        Assert.Equal(PhotoReferenceProfileStore.Key(details), PhotoReferenceProfileStore.Key(other));
        // Changing the company must give a different key.
        Assert.NotEqual(PhotoReferenceProfileStore.Key(details), PhotoReferenceProfileStore.Key(details with { Company = "Anders" }));
    }

    [Theory]
    [InlineData("cad/switch", true)]
    [InlineData("x/text:Kopieren", true)]
    [InlineData("board/tag:Delete", false)]
    public void GeneralCommandsStayOutOfPersonalToolbars(string id, bool expected) =>
        Assert.Equal(expected, PersonalToolbarStore.IsGeneralCommand(id));

    [Fact]
    public void ApprovalNoticeAddsTheConflictClauseOnlyWhenAsked()
    {
        // Without the conflict clause the board notice is exactly the plain text.
        Assert.Equal(ApprovalDrawingNotice.Text, ApprovalDrawingNotice.ForBoard(false));
        Assert.Contains("K1, K2", ApprovalDrawingNotice.ForBoard(true));
        Assert.Contains("K1, K2", ApprovalDrawingNotice.ForCustomerReceipt(true));
        Assert.DoesNotContain("K1, K2", ApprovalDrawingNotice.ForCustomerReceipt(false));
    }

    [Fact]
    public void ApprovalCustomerDataKeepsLabelsOfBlankFields() =>
        Assert.Equal("Firma\nACME\nTelefon", ApprovalDrawingCustomerData.Text([new("Firma", " ACME "), new("Telefon", " ")]));

    [Fact]
    public void PhpLiteralsEscapeBackslashBeforeQuote()
    {
        // Backslashes are doubled before quotes are escaped, so "c:\" becomes 'c:\\' and its
        // trailing backslash cannot escape the closing quote.
        Assert.Equal(@"'a\'b'", CustomerAccessServerSetup.Php("a'b"));
        Assert.Equal(@"'c:\\'", CustomerAccessServerSetup.Php(@"c:\"));
    }

    [Fact]
    public async Task AccessServerSetupIsRefusedInTheCustomerBuild() =>
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            CustomerAccessServerSetup.Prepare(Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".php"), "/srv/access"));

    [Fact]
    public void AddRangeRaisesOneResetAndNothingForAnEmptyInput()
    {
        var collection = new BulkObservableCollection<int>();
        var events = new List<NotifyCollectionChangedAction>();
        collection.CollectionChanged += (_, e) => events.Add(e.Action);
        // Three items raise one Reset, not three Add events, and an empty range raises nothing.
        collection.AddRange([1, 2, 3]);
        collection.AddRange([]);
        Assert.Equal([NotifyCollectionChangedAction.Reset], events);
        Assert.Equal([1, 2, 3], collection);
    }
}
