/*
 * Checks user-facing text contracts: English and Simplified Chinese copy with fallback to the key,
 * language resolution from preference and culture, enrollment failure keys, the field size limit,
 * and how the accessible result view model opens, copies, retries and closes.
 */
using QuavoLio.Lookup.Contracts;
using QuavoLio.Lookup.Contracts.Localization;
using QuavoLio.Presentation;

namespace QuavoLio.Tests.Contracts;

public class ContractsTests
{
    [Fact]
    public void LocalizedCopyGivesBothLanguagesTheMembershipFigureAndFallsBackToTheKey()
    {
        Assert.Equal("Retry", LocalizedCopy.Text("common.retry", AppLanguage.English));
        Assert.Equal("重试", LocalizedCopy.Text("common.retry", AppLanguage.SimplifiedChinese));
        Assert.Contains($"{MembershipPolicy.FreeQuotaLimit} translations", LocalizedCopy.Text("onboarding.pro.benefit.allowanceFree", AppLanguage.English));
        Assert.True(MembershipPolicy.FreeQuotaLimit > 0);
        // A key with no entry comes back unchanged as the text.
        Assert.Equal("no.such.key", LocalizedCopy.Text("no.such.key", AppLanguage.SimplifiedChinese));
        Assert.Empty(LocalizedCopy.MissingTranslations(AppLanguage.SimplifiedChinese));
        // The System preference follows the culture, so zh-CN gives Simplified Chinese. An
        // explicit English preference wins over the same culture.
        Assert.Equal(AppLanguage.SimplifiedChinese, AppLanguageRuntime.Resolve(AppLanguagePreference.System, new System.Globalization.CultureInfo("zh-CN")));
        Assert.Equal(AppLanguage.English, AppLanguageRuntime.Resolve(AppLanguagePreference.English, new System.Globalization.CultureInfo("zh-CN")));
    }

    [Fact]
    public void EnrollmentFailureCopyMapsKnownKindsAndFallsBack()
    {
        Assert.Equal("error.enrollmentAPI.network", EnrollmentFailureCopy.Key(EnrollmentFailureKind.Network));
        // A kind without a key of its own, and a null kind, both fall back to the generic failure
        // key.
        Assert.Equal("error.enrollment.failed", EnrollmentFailureCopy.Key(EnrollmentFailureKind.SecretVault));
        Assert.Equal("error.enrollment.failed", EnrollmentFailureCopy.Key(null));
        // Each 'x' is one UTF-8 byte, so this string is exactly one byte over the maximum and must
        // throw.
        Assert.Throws<ArgumentOutOfRangeException>(() => PresentationLimits.RequireBounded(new string('x', PresentationLimits.MaximumFieldUtf8Bytes + 1), "value"));
    }

    [Fact]
    public void AccessibleResultOpensOnlyOnSuccessOrErrorAndCopiesItsLines()
    {
        Assert.False(AccessibleResultViewModel.Loading().TryOpen(1));
        Assert.False(AccessibleResultViewModel.NoWord().TryOpen(1));
        string? copied = null;
        var content = new AccessibleResultContent("run", "rʌn", "verb", "English", "to move fast", "", "");
        var success = AccessibleResultViewModel.Success(content, text => copied = text);
        // Copying stays disabled until the result has been opened.
        Assert.False(success.CopyCommand.CanExecute(null));
        Assert.True(success.TryOpen(7));
        success.CopyCommand.Execute(null);
        // The copy text puts each non-empty field on its own line joined by CRLF, so the two empty
        // fields are left out. The Translation text is the same without the word. OrderedLines
        // instead joins part of speech and language on one line with a middle dot.
        Assert.Equal("run\r\nrʌn\r\nverb\r\nEnglish\r\nto move fast", copied);
        Assert.Equal("rʌn\r\nverb\r\nEnglish\r\nto move fast", success.Translation);
        Assert.Equal(["run", "rʌn", "verb · English", "to move fast"], content.OrderedLines);
        success.Close();
        // Closing hides the result and keeps the handle passed to TryOpen, 7, as the prior
        // foreground.
        Assert.Equal((false, (nint)7), (success.IsVisible, success.PriorForeground));

        var retried = false;
        var error = AccessibleResultViewModel.Error("failed", () => retried = true);
        Assert.True(error.TryOpen(1));
        Assert.False(error.CopyCommand.CanExecute(null));
        error.RetryCommand.Execute(null);
        Assert.True(retried);
        Assert.Equal("hi\r\nbonjour", AccessibleResultViewModel.Success("hi", "bonjour").CopyText);
    }
}
