using OpenQA.Selenium;
using PlayerLogic.WebPlayer.Tables;
using TelraVan.Player.PlayableScript;
using TelraVan.Utils;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace PlayerLogic.WebPlayer.Selenium.Tables
{
    /// <summary>
    /// Runs a <see cref="TablePlayer"/> over Selenium elements: the candidate tables go in as
    /// table handles, and the cells found come back as the elements they wrap.
    /// </summary>
    internal sealed class SeleniumTablePlayer
    {
        private readonly TablePlayer _tablePlayer;

        internal SeleniumTablePlayer(TablePlayer tablePlayer)
        {
            _tablePlayer = tablePlayer;
        }

        public WebEntityQueue<InstructionIndication> IndicationQueue
        {
            get => _tablePlayer.IndicationQueue;
            set => _tablePlayer.IndicationQueue = value;
        }

        public bool IsAiHealingAvailable
        {
            get => _tablePlayer.IsAiHealingAvailable;
            set => _tablePlayer.IsAiHealingAvailable = value;
        }

        public async Task<(List<IWebElement> tableElements, Dictionary<string, Dictionary<string, ColumnMismatchInfo>> columnMismatchInfo, bool isInaccuratePlayback, bool isActionKey)> FindCellInTable(List<IWebElement> tableElements, CancellationToken token)
        {
            var handles = tableElements.Select(element => (ITableElementHandle)new SeleniumTableElementHandle(element)).ToList();
            var (cells, columnMismatchInfo, isInaccuratePlayback, isActionKey) = await _tablePlayer.FindCellInTable(handles, token);
            // Every handle the table player returns was made by this engine, so each one wraps a
            // Selenium element.
            var elements = cells.Select(cell => ((SeleniumTableElementHandle)cell).Element).ToList();
            return (elements, columnMismatchInfo, isInaccuratePlayback, isActionKey);
        }
    }
}
