/*
 * Base class for players that find a cell inside a table. FindCellInTable takes candidate table
 * element handles and a cancellation token. It returns, asynchronously, the matching elements,
 * per-column mismatch details, and flags for inaccurate playback and for an action key.
 */
using TelraVan.Player.PlayableScript;
using TelraVan.Utils;
using PlayerLogic.DataTypes.Exceptions;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace PlayerLogic.WebPlayer.Tables
{    
    public abstract class TablePlayer
    {
        public abstract Task<(List<ITableElementHandle> tableElements, Dictionary<string, Dictionary<string, ColumnMismatchInfo>> columnMismatchInfo, bool isInaccuratePlayback, bool isActionKey)> FindCellInTable(List<ITableElementHandle> tableElements, CancellationToken token);

        public WebEntityQueue<InstructionIndication> IndicationQueue { get; set; } = default!;
        public bool IsAiHealingAvailable { get; set; } = default!;

    }

}
