/*
 * Lists order execution instructions, numbered implicitly from 1 by position, so
 * EXEC_INSTRUCTION_NONE is 12.
 */
namespace GalteVan.Core.DataProviders.CQG.Models.WebSocket.Client.OrderRequest.Enums;

public enum ExecInstruction
{
    EXEC_INSTRUCTION_AON = 1,
    
    EXEC_INSTRUCTION_ICEBERG,
    
    EXEC_INSTRUCTION_QT,
    
    EXEC_INSTRUCTION_TRAIL,
    
    EXEC_INSTRUCTION_FUNARI,
    
    EXEC_INSTRUCTION_MIT,
    
    EXEC_INSTRUCTION_MLM,
    
    EXEC_INSTRUCTION_POSTONLY,
    
    /// <summary>
    /// The obsolete entry keeps its slot at 9, so MTL stays 10 and later members keep their
    /// numbers.
    /// </summary>
    OBSOLETE_EXEC_INSTRUCTION_DISCRETION,
    
    EXEC_INSTRUCTION_MTL,
    
    EXEC_INSTRUCTION_AUCTION,
    
    EXEC_INSTRUCTION_NONE
}
