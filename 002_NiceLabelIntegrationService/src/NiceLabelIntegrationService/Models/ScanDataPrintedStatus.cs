/*
 * Values of the ScanData Printed column that the DAL reads back.
 */
namespace NiceLabelIntegrationService.Models;

enum ScanDataPrintedStatus
{
    QueuedForPrint = 0,
    PrintSuccess = 1,
    PrintFailure = 2

}
