namespace Installer.InstallTools.Internationalization
{
    /// <summary>
    /// Format <see cref="ResxData"/> to a SQL comment. eg, EXEC Internationalization.WriteLocalizedString '{0}', '{1}', '{2}', '{3}', '{4}', '{5}' 
    /// </summary>
    public class DbLoaderResxDataFormatter : IResxDataFormatter
    {
       
        /// <summary>
        /// Formats a resx data into a db loader sql statement
        /// </summary>
        /// <param name="resxData">Resx data</param>
        /// <returns>Formatted string</returns>
        public string FormatResxData(ResxData resxData)
        {
            //We need to handle the ' (single quote) char for sql comments
            string resourceSetNameEncoded = resxData.ResourceSetName.Replace("'","''");
            // Doubling a single quote keeps it inside the T-SQL string literal, so "it's" becomes
            // 'it''s'.
            string localizedValueEncoded = resxData.LocalizedValue.Replace("'", "''");
            string resourceSetDescriptionEncoded = resxData.ResourceSetDescription.Replace("'", "''");
            // These Replace calls need non-null values; the reader gives an entry without a
            // comment an empty ResourceKeyComment.
            string resourceKeyCommentEncoded = resxData.ResourceKeyComment.Replace("'", "''");
            string resourceKeyNameEncoded = resxData.ResourceKeyName.Replace("'", "''");

            // The language specifier is the only value here that is not quote-doubled. N''
            // prefixes keep the values as Unicode text.
            return string.Format(@"EXEC [Internationalization].[WriteLocalizedString] N'{0}', N'{1}', N'{2}', N'{3}', N'{4}', N'{5}'", 
                resxData.LanguageSpecifier,
                resourceSetNameEncoded,
                resourceSetDescriptionEncoded,
                resourceKeyNameEncoded,
                resourceKeyCommentEncoded,
                localizedValueEncoded);
        }
    }
}
