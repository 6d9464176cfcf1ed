/*
 * Wraps MessageBox.Show with fixed captions, icons and button sets, so callers choose a MsgBoxType
 * instead of WinForms enums. IsChineseLanguage is hard-coded to true, so every caption and canned
 * message takes the first branch of its conditional and the English strings are not shown. The
 * canned helpers go through one of the two ShowMsg overloads and return the button the user
 * pressed.
 */
using System.Windows.Forms;

namespace LanveBex.Platform.AutoUpdate
{
    /// <summary>
    /// 界面通用方法
    /// </summary>
    public class AUUIFunction
    {
        /// <summary>
        /// 消息框类型
        /// </summary>
        public enum MsgBoxType
        {
            /// <summary>
            /// 无
            /// </summary>
            None = 0,
            /// <summary>
            /// 警告
            /// </summary>
            Warning,
            /// <summary>
            /// 错误
            /// </summary>
            Error,
            /// <summary>
            /// 通知
            /// </summary>
            Information,
            /// <summary>
            /// 询问
            /// </summary>
            Question,
            /// <summary>
            /// 询问
            /// </summary>
            YesNOCancel
        }

         /// <summary>
        /// 判断是否是中文语言
        /// </summary>
        public static bool IsChineseLanguage
        {
            get
            {
               // A constant. Changing it switches every caption and canned message in this class
               // to the English branch at once.
               return true;
            }
        }
        /// <summary>
        /// 显示消息框信息
        /// </summary>
        /// <param name="msg"></param>
        public static DialogResult ShowMsg(string msg, bool isSprek = false)
        {
            // The bool argument does not affect the box: the result is always an OK button with an
            // information icon. A one-argument call ShowMsg(msg) resolves to this overload.
            return System.Windows.Forms.MessageBox.Show(msg, IsChineseLanguage ? "提示Aviso" : "Info", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        /// <summary>
        /// 显示保存成功
        /// </summary>
        /// <returns></returns>
        public static DialogResult ShowSaveOK()
        {
            // Passing false selects the bool overload, which shows a plain OK box.
            return ShowMsg(IsChineseLanguage ? "数据保存成功。" : "Data saved successfully.", false);
        }
        /// <summary>
        /// 显示删除成功
        /// </summary>
        /// <returns></returns>
        public static DialogResult ShowDelOK()
        {
            return ShowMsg(IsChineseLanguage ? "删除成功。" : "Delete successfully.", false);
        }


        /// <summary>
        /// 消息提示框
        /// </summary>
        /// <returns></returns>
        public static DialogResult ShowDataChange()
        {
            // Shows Yes, No and Cancel, so callers must handle DialogResult.Cancel as a third
            // outcome.
            return ShowMsg(IsChineseLanguage ? "数据已发生改变，是否保存数据?" : "Data has changed. Do you want to save ?", MsgBoxType.YesNOCancel);
        }

        public static DialogResult ShowNODataChange()
        {
            // Information shows an icon and an OK button under the default caption.
            return ShowMsg(IsChineseLanguage ? "没有数据发生改变，无需保存。" : "No data changes, no need to save.", MsgBoxType.Information);
        }

 
        /// <summary>
        /// 显示消息
        /// </summary>
        /// <param name="msg"></param>
        public static DialogResult ShowMsg(string msg, MsgBoxType msgType)
        {
            // OK and the generic caption are defaults. Only Warning and Error replace the caption,
            // Question gives Yes/No, and YesNOCancel gives Yes/No/Cancel. None and any value
            // outside the enum keep OK with no icon.
            MessageBoxIcon icon = MessageBoxIcon.None;
            MessageBoxButtons btn = MessageBoxButtons.OK;
            string caption = IsChineseLanguage ? "提示信息Mensaje de aviso" : "Prompt information";
            switch (msgType)
            {
                case MsgBoxType.None:
                    icon = MessageBoxIcon.None;
                    break;
                case MsgBoxType.Warning:
                    icon = MessageBoxIcon.Exclamation;
                    caption = IsChineseLanguage ? "警告信息Mensaje de advertencia" : "Warning message";
                    break;
                case MsgBoxType.Error:
                    icon = MessageBoxIcon.Error;
                    caption = IsChineseLanguage ? "错误信息Mensaje de error" : "Error message";
                    break;
                case MsgBoxType.Information:
                    icon = MessageBoxIcon.Information;
                    break;
                case MsgBoxType.Question:
                    icon = MessageBoxIcon.Question;
                    btn = MessageBoxButtons.YesNo;
                    break;
                case MsgBoxType.YesNOCancel:
                    icon = MessageBoxIcon.Question;
                    btn = MessageBoxButtons.YesNoCancel;
                    break;
                default:
                    break;
            }
            return System.Windows.Forms.MessageBox.Show(msg, caption, btn, icon);
        }

    }
}
