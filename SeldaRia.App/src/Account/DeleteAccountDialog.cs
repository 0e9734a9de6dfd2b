using Microsoft.UI.Xaml;
using SeldaRia.UI;

namespace SeldaRia.App.Account;

/// <summary>Deleting the account: the password and the word DELETE typed out, then the server deletes it and this PC signs out.</summary>
public static class DeleteAccountDialog
{
    private const string Word = "DELETE";

    public static async Task ShowAsync(XamlRoot root)
    {
        var password = Ui.PasswordBox("Password");
        var confirm = Ui.TextBox(Word);
        var error = Ui.ErrorText();
        var content = Ui.VStack(10,
            Ui.Footnote("This deletes your files, links and earnings from SeldaRia for good. It can't be undone.", null, wrap: true),
            Ui.Field("Password", password),
            Ui.Field($"Type {Word} to confirm", confirm),
            error);
        var dialog = Dialogs.Create(root, "Delete your account?", content, "Delete account", "Cancel", null, destructive: true);
        dialog.IsPrimaryButtonEnabled = false;
        void Check() => dialog.IsPrimaryButtonEnabled = password.Password.Length > 0 && confirm.Text.Trim() == Word;
        password.PasswordChanged += (_, _) => Check();
        confirm.TextChanged += (_, _) => Check();
        if (await Dialogs.RunAsync(dialog, () => AppModel.Shared.Api.DeleteAccountAsync(password.Password, confirm.Text.Trim()), error))
            AppModel.Shared.SignOut();
    }
}
