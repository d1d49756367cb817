/*
 * Keeps a two-way mapping between integer tab ids and Playwright pages, minting sequential ids for
 * unknown pages and accepting explicit binds of recorded ids. Two concurrent dictionaries hold the
 * forward and reverse maps and must stay each other's inverse. A third set marks ids bound as
 * recorded, so fallback matches can't take their pages. Popups are handled by arming an expected
 * id with ExpectOpenedTab and letting NoteOpened bind the next page to it. Id 0 stands for no tab
 * in every method.
 */
using System.Collections.Concurrent;
using Microsoft.Playwright;
using Cyvovel.Infra.Log;

namespace PlayerLogic.WebPlayer.Playwright;

/// <summary>
/// Maps between the player's recorded tab ids and Playwright pages.
///
/// A page without an id is given the next free sequential id. Pages can also be bound explicitly to a
/// recorded id, which overrides any earlier mapping on either side.
///
/// Minting sits under the allocation lock so that concurrent callers never hand out the same id.
/// </summary>
public sealed class PlaywrightTabRegistry
{
    private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();

    /// <summary>
    /// Inverse maps: every write under the lock updates both, so a page and its id always point at
    /// each other.
    /// </summary>
    private readonly ConcurrentDictionary<IPage, int> _idsByPage = new();
    private readonly ConcurrentDictionary<int, IPage> _pagesById = new();
    /// <summary>
    /// Used as a set, with the byte value ignored. It holds only ids bound through Bind,
    /// TryBindFallbackMatch or NoteOpened's armed path, never minted ones.
    /// </summary>
    private readonly ConcurrentDictionary<int, byte> _recordedIds = new();
    private readonly object _allocationLock = new();
    private int _nextTabId = 1;

    /// <summary>
    /// Id of the page most recently opened during the replay, or 0 if none has been opened since it was last cleared.
    /// </summary>
    public int LastOpenedTabId { get; private set; }

    /// <summary>
    /// Returns 0 for null; an already mapped page gets its id without the lock, even if it has
    /// since closed.
    /// </summary>
    public int IdFor(IPage? page)
    {
        if (page == null)
        {
            return 0;
        }

        if (_idsByPage.TryGetValue(page, out var id))
        {
            return id;
        }

        // Second lookup under the lock: another caller may have minted an id for this page between
        // the lock-free check and acquiring the lock.
        lock (_allocationLock)
        {
            if (_idsByPage.TryGetValue(page, out id))
            {
                return id;
            }

            int newId;
            // Pre-increment means the first sequential id handed out is 2, never 1. Ids already
            // taken by explicit binds are skipped, so a minted id never collides with a recorded
            // one.
            do
            {
                // Example: with _nextTabId at 1 and ids 2 and 3 already bound by Bind, this yields
                // 4 and leaves the counter at 4.
                newId = ++_nextTabId;
            } while (_pagesById.ContainsKey(newId));

            // Minted ids are not marked recorded, so TryBindFallbackMatch may later rebind this
            // page.
            _pagesById[newId] = page;
            _idsByPage[page] = newId;
            return newId;
        }
    }

    /// <returns>The recorded page, or null if none is bound to the id or it has closed.</returns>
    public IPage? PageFor(int recordedTabId)
    {
        if (recordedTabId == 0 || !_pagesById.TryGetValue(recordedTabId, out var page))
        {
            return null;
        }

        // A closed page is dropped from both maps, but its recorded mark stays, so a later
        // fallback match still treats the id as recorded.
        if (page.IsClosed)
        {
            Forget(page);
            return null;
        }

        return page;
    }

    /// <summary>
    /// Forces both directions of the mapping regardless of prior state.
    /// </summary>
    public void Bind(int recordedTabId, IPage page)
    {
        // Id 0 means "no tab" throughout, so it is never bound.
        if (recordedTabId == 0 || page == null)
        {
            return;
        }

        lock (_allocationLock)
        {
            BindLocked(recordedTabId, page);
        }

        Logger.Info(LogCyvovelContext.WEB_PLAYER, $"[TABS_WINDOW_HANDLES] Bound recorded tab {recordedTabId} to {page.Url}");
    }

    /// <summary>
    /// Binds the page the way <see cref="Bind"/> does, except a page already bound to another recorded id
    /// is left alone.
    /// </summary>
    /// <returns>True when the page is bound to the id afterwards.</returns>
    public bool TryBindFallbackMatch(int recordedTabId, IPage page)
    {
        if (recordedTabId == 0 || page == null)
        {
            return false;
        }

        lock (_allocationLock)
        {
            // Only a page holding a different id that was bound as recorded is protected; a page
            // holding just a sequentially minted id is rebound.
            if (_idsByPage.TryGetValue(page, out var existing)
                && existing != recordedTabId
                && _recordedIds.ContainsKey(existing))
            {
                Logger.Info(LogCyvovelContext.WEB_PLAYER, $"[TABS_WINDOW_HANDLES] Fallback for recorded tab {recordedTabId} landed on the page " +
                                  $"already bound to recorded tab {existing}; leaving that binding alone.");
                return false;
            }

            BindLocked(recordedTabId, page);
        }

        Logger.Info(LogCyvovelContext.WEB_PLAYER, $"[TABS_WINDOW_HANDLES] Bound recorded tab {recordedTabId} to {page.Url} from a fallback match");
        return true;
    }

    /// <summary>
    /// Overwrites leftover mappings on either side: the page's previous id is dropped together with its
    /// recorded mark, and a page previously bound to the id is left without an id.
    /// </summary>
    private void BindLocked(int recordedTabId, IPage page)
    {
        // Drops the page's old id in both directions so that id no longer resolves to this page.
        if (_idsByPage.TryRemove(page, out var previousIdForPage)
            && previousIdForPage != recordedTabId)
        {
            _pagesById.TryRemove(previousIdForPage, out _);
            _recordedIds.TryRemove(previousIdForPage, out _);
        }

        // Evicts whatever page held the id before; that page gets a new sequential id on its next
        // lookup.
        if (_pagesById.TryRemove(recordedTabId, out var previousPage)
            && !ReferenceEquals(previousPage, page))
        {
            _idsByPage.TryRemove(previousPage, out _);
        }

        _pagesById[recordedTabId] = page;
        _idsByPage[page] = recordedTabId;
        // Marks the id as recorded so that fallback matches will not steal its page.
        _recordedIds[recordedTabId] = 0;
    }

    /// <summary>
    /// Read and reset without the lock, so arming and noting from different threads is
    /// unsynchronised.
    /// </summary>
    private int _expectedOpenedTabId;

    /// <summary>
    /// Arms the next opened page to take this recorded id rather than the next sequential one.
    /// </summary>
    public void ExpectOpenedTab(int recordedTabId) => _expectedOpenedTabId = recordedTabId;

    /// <summary>
    /// Records a popup the page just opened, binding it under the armed id when there is one and under the next
    /// sequential id otherwise, and saves that id as <see cref="LastOpenedTabId"/> for the caller to claim.
    /// </summary>
    public void NoteOpened(IPage page)
    {
        if (page == null)
        {
            return;
        }

        // The armed id is consumed by exactly one opened page, then reset to 0.
        var expected = _expectedOpenedTabId;
        _expectedOpenedTabId = 0;

        if (expected != 0)
        {
            // Bind overrides any id the page already had, such as one minted by an earlier IdFor
            // call.
            Bind(expected, page);
            LastOpenedTabId = expected;
        }
        else
        {
            // Returns the page's existing id if it has one, otherwise mints the next sequential
            // id.
            LastOpenedTabId = IdFor(page);
        }
    }

    /// <summary>
    /// After this, LastOpenedTabId stays 0 until NoteOpened runs again, so a nonzero value means a
    /// page was noted since the clear.
    /// </summary>
    public void ClearLastOpenedTabId()
    {
        LastOpenedTabId = 0;
    }

    public void Forget(IPage page)
    {
        // Leaves the recorded mark in place; only Forget with an id also removes it.
        if (page != null && _idsByPage.TryRemove(page, out var id))
        {
            _pagesById.TryRemove(id, out _);
        }
    }

    public void Forget(int recordedTabId)
    {
        if (recordedTabId == 0)
        {
            return;
        }

        // Also clears the recorded mark when no page is bound to the id, for example after PageFor
        // dropped a closed page.
        if (_pagesById.TryRemove(recordedTabId, out var page))
        {
            _idsByPage.TryRemove(page, out _);
        }

        _recordedIds.TryRemove(recordedTabId, out _);
    }

    public void Clear()
    {
        _idsByPage.Clear();
        _pagesById.Clear();
        _recordedIds.Clear();
        LastOpenedTabId = 0;
        // Also disarms any pending expected id, so a page opened after clearing gets a sequential
        // id. The sequential counter is not reset, so ids minted later keep counting up.
        _expectedOpenedTabId = 0;
    }
}
