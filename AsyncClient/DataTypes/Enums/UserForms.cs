/*
 * Form kinds numbered from zero (Ok) to seven in declared order.
 */
namespace AsyncClient.DataTypes.Enums
{
    public enum UserForms
    {
        Ok,
        YesNo,
        MsvCustom,
        MsvOversize,
        MsvDemoAdvice,
        OpenFile,
        ListOptions,
        MhxPartitions
    }
}
