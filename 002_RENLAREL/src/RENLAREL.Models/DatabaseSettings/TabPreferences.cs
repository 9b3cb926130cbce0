namespace RENLAREL.Models.DatabaseSettings;

/// <summary>
/// Which functions the tabs (pivot grids, charts) offer.
/// </summary>
public class TabPreferences
{
    public bool Options { get; set; } = true;
    public bool ReloadTab { get; set; } = true;
    public bool ExportTab { get; set; } = true;
    public bool ExportTabWithReadRights { get; set; } = true;
    public bool ImportTab { get; set; } = true;
    public bool AddTab { get; set; } = true;
    public bool EditSQLCommandInTabs { get; set; } = true;
    public bool SaveLayout { get; set; } = true;
    public bool ChangeCellFormat { get; set; } = true;
    public bool ChangeChartPosition { get; set; } = true;
    public bool ChangeFieldsWidth { get; set; } = true;
    public bool ChartGeneralOptions { get; set; } = true;
    public bool EditLabelsAlignment { get; set; } = true;
    public bool EditTotalsVisibility { get; set; } = true;
    public bool ExportToExcel { get; set; } = true;
    public bool ToggleFieldList { get; set; } = true;
    public bool EditNumericFieldsFormat { get; set; } = true;
    public bool PivotGridGeneralOptions { get; set; } = true;
    public bool EditDataFieldsAggregationTypes { get; set; } = true;
    public bool EditPivotGridFieldPanel { get; set; } = true;
    public bool ExportToPDF { get; set; } = true;
    public bool PrivateLayouts { get; set; } = true;
    public bool MultipleLayouts { get; set; } = true;
    public bool UserEditPublicLayouts { get; set; } = true;
    public bool UserEditCalculatedFields { get; set; } = true;
    public bool UserEditConditionalFormatting { get; set; } = true;
    public string FlexmonsterConditionalFormatting { get; set; }
    public bool SyncFlexmonsterConditionalFormatting { get; set; }
    public bool SyncCalculatedFieldChanges { get; set; }
    public bool EditCalculatedFieldsUserLayouts { get; set; } = true;
    public bool EditConditionalFormattingUserLayouts { get; set; } = true;
}
