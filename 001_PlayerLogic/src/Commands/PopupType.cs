namespace PlayerLogic.Commands;

public enum PopupType
{
    MessageBox,
    ConfirmDialog
}
