using CylaLia.Connection;

namespace CustomCofiguration.Forms
{
    /// <summary>Template list with the user's current template preselected.</summary>
    public class SelectTemplateForUserForm : SelectTemplateForm
    {
        public SelectTemplateForUserForm(WMSConnection conn, string currentTemplateName) : base(conn)
        {
            Text = "Select template for user";
            lsbTemplates.SelectedItem = currentTemplateName;
        }

        public string GetTemplateName()
        {
            return TemplateName;
        }
    }
}
