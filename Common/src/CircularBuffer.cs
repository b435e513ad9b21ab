/*
 * Keeps a fixed-size ring of T values in one array. A write position wraps to zero, and two flags
 * record that the ring has lapped and whether that lapped content has been consumed. AddItems and
 * AddItem copy data in at the write position and never look at the read position, so the oldest
 * slots are overwritten. Readers either take the newest items ending at the write position,
 * consume unread items tracked by an internal read position, or copy from a position the caller
 * keeps. Positions and flags are read and changed under one lock, and copy failures are logged and
 * reported as false rather than thrown.
 */
using System;
using System.Linq;

namespace Common
{
    public class CircularBuffer<T>
    {
        /// <summary>
        /// Backing store; its length equals iBufferSize, fixed by the constructor that ran.
        /// </summary>
        private T[] tBuffer;

        /// <summary>
        /// Slot the next add writes to; after every successful add it lies in 0 to iBufferSize - 1.
        /// </summary>
        private int iWritePos;
        /// <summary>
        /// Internal consume position, moved only by ReadLatestCountNumItems and ReadUnreadItems;
        /// Read leaves it alone.
        /// </summary>
        private int iReadPos;
        /// <summary>
        /// Set the first time writing reaches the end of the array, and cleared only by Clear.
        /// </summary>
        private bool bWrapOccured;
        /// <summary>
        /// Once set, equal read and write positions after a wrap mean nothing new is unread, rather
        /// than a whole lapped buffer.
        /// </summary>
        private bool bWrappedUnreadItemsReadComplete;
        private int iBufferSize = 100000;
        public int BufferSize { get { return iBufferSize; } }
        private Object thisLock = new Object();

        public CircularBuffer()
        {

            tBuffer = new T[iBufferSize];
            iWritePos = 0;
            iReadPos = 0;
        }
        public CircularBuffer(int bufferSize)
        {

            tBuffer = new T[bufferSize];
            iBufferSize = bufferSize;
            iWritePos = 0;
            iReadPos = 0;
        }

        /// <summary>
        /// Raw access to a physical slot, independent of both positions; an out-of-range index
        /// throws on get but is silently ignored on set.
        /// </summary>
        public T this[int index]
        {
            get
            {
                lock (thisLock)
                {
                    if (index < 0 || index >= iBufferSize)
                    {

                        throw new ArgumentOutOfRangeException();
                    }

                    return tBuffer[index];
                }
            }
            set
            {
                lock (thisLock)
                {
                    if (index < 0 || index >= iBufferSize)
                    {

                        return;
                    }

                    tBuffer[index] = value;
                }
            }
        }

        public int GetCurrentWritePosition()
        {
            int currentWritePosition = 0;
            lock (thisLock)
            {
                currentWritePosition = iWritePos;
            }
            return currentWritePosition;
        }
        /// <summary>
        /// Copies the first count elements of TItems starting at the write position, splitting the
        /// run at the array end. Example: size 10, write position 8, count 5 gives spaceLeftAtEnd
        /// 2, so slots 8-9 and then 0-2 are filled, and the write position becomes 3.
        /// </summary>
        public bool AddItems(ref T[] TItems, int count)
        {

            lock (thisLock)
            {
                try
                {
                    if ((iWritePos + count) > iBufferSize)
                    {
                        bWrapOccured = true;
                        Int32 spaceLeftAtEnd = iBufferSize - iWritePos;
                        Array.Copy(TItems, 0, tBuffer, iWritePos, spaceLeftAtEnd);
                        iWritePos = 0;
                        Array.Copy(TItems, spaceLeftAtEnd, tBuffer, iWritePos, count - spaceLeftAtEnd);
                        iWritePos += count - spaceLeftAtEnd;
                    }
                    else
                    {
                        Array.Copy(TItems, 0, tBuffer, iWritePos, count);
                        iWritePos += count;
                        // Landing exactly on the end wraps at once, so the write position stays in
                        // range; for example, size 10, position 7 and count 3 give 10, which
                        // becomes 0.
                        if (iWritePos == iBufferSize)
                        {
                            bWrapOccured = true;
                            iWritePos = 0;
                        }
                    }

                    return true;
                }
                catch (Exception ex)
                {
                    ErrorHandler.LogError(ex, false);
                    return false;
                }
            }
        }
        /// <summary>
        /// Single-item add; like AddItems it sets the wrap flag and never touches iReadPos.
        /// </summary>
        public bool AddItem(ref T TItem)
        {
            lock (thisLock)
            {
                try
                {
                    if (iWritePos + 1 > iBufferSize)
                    {
                        bWrapOccured = true;
                        tBuffer[0] = TItem;
                        iWritePos = 1;
                    }
                    else
                    {
                        tBuffer[iWritePos] = TItem;
                        iWritePos++;
                        // Filling the last slot wraps to 0, as in AddItems.
                        if (iWritePos == iBufferSize)
                        {
                            bWrapOccured = true;
                            iWritePos = 0;
                        }
                    }
                    return true;
                }
                catch (Exception ex)
                {
                    ErrorHandler.LogError(ex, false);
                    return false;
                }
            }
        }

        #region Circular Buffer Read Interface Functions

        /// <summary>
        /// Counts items written since iReadPos, at most iBufferSize. Example after a wrap: size 10,
        /// read position 7 and write position 3 give 10 - 7 + 3 = 6. Equal positions give 0 unless
        /// a lap is still unread.
        /// </summary>
        public int GetUnreadItemsCount()
        {
            int unReadItemsCount = -1;
            lock (thisLock)
            {
                if (iReadPos <= iWritePos)
                {
                    if (bWrapOccured)
                    {
                        //Check if the items after the wrap is been read or not
                        if (!bWrappedUnreadItemsReadComplete)
                        {
                            //This case represents the initial stage when the unread items yet to fill at
                            //the end of buffer
                            unReadItemsCount = iBufferSize;
                        }
                        else
                        {
                            //This case represents the case when the items after the wrap is already been read
                            //so we just need to check the items added after the wrap

                            unReadItemsCount = iWritePos - iReadPos;
                        }
                    }
                    else
                    {
                        //This case represents the continuous write case

                        unReadItemsCount = iWritePos - iReadPos;
                    }
                }
                else if (iReadPos > iWritePos)
                {
                    if (bWrapOccured)
                    {
                        unReadItemsCount = iBufferSize - iReadPos;
                        unReadItemsCount += iWritePos;
                    }
                    else
                    {
                        // A read position ahead of the write position without a wrap is
                        // inconsistent, so -1 is returned instead of a count.
                        Logger.WriteMessage(LogType.Error, "GetLatestSamplesCount(): Circular Buffer read Position should never be greater than write position if the buffer wrap is not occurred");
                        return -1;
                    }
                }
            }
            return unReadItemsCount;
        }

        /// <summary>
        /// Slots holding written data: the write position before the first wrap, and the full size
        /// afterwards.
        /// </summary>
        public Int32 GetTotalItemsCount()
        {
            int totalItemsCount = 0;
            lock (thisLock)
            {
                if (bWrapOccured)
                {
                    totalItemsCount = iBufferSize;
                }
                else
                {
                    totalItemsCount = iWritePos;
                }
            }

            return totalItemsCount;
        }

        /// <summary>
        /// Copies count items (clamped to the buffer size) from the caller-held readPosition and
        /// advances it with wraparound. It does not check iWritePos, so the caller decides how much
        /// is valid. Example: size 10, readPosition 8, count 5 copies 8-9 then 0-2, and
        /// readPosition becomes 3. On an exception, readPosition is left unchanged.
        /// </summary>
        public bool Read(ref T[] TBuffer, int count, ref int readPosition, ref int itemsRead)
        {
            bool bRetValue = false;
            int countLocal = count;
            lock (thisLock)
            {
                try
                {
                    int newReadPosition = 0;
                    if (countLocal > iBufferSize)
                    {
                        countLocal = iBufferSize;
                    }

                    // A read ending exactly at the end takes the else branch and leaves
                    // readPosition equal to iBufferSize; the next call then goes through this
                    // branch with an empty first copy.
                    if (readPosition + countLocal > iBufferSize)
                    {
                        newReadPosition = (readPosition + countLocal) - iBufferSize;
                        Array.Copy(tBuffer, readPosition, TBuffer, 0, iBufferSize - readPosition);
                        Array.Copy(tBuffer, 0, TBuffer, (iBufferSize - readPosition), newReadPosition);
                        readPosition = newReadPosition;
                    }
                    else
                    {
                        Array.Copy(tBuffer, readPosition, TBuffer, 0, countLocal);
                        readPosition = readPosition + countLocal;
                    }

                    itemsRead = countLocal;

                    bRetValue = true;
                }
                catch (Exception ex)
                {
                    ErrorHandler.LogError(ex, false);
                }
            }
            return bRetValue;
        }
        /// <summary>
        /// This Function reads the latest "count" number of items from the circular buffer
        /// It wraps the buffer when it needs to read items across the buffer end
        /// Only updates the read position when the "updateReadPosition" is set to true
        /// </summary>
        public bool ReadLatestCountNumItems(ref T[] TBuffer, int count, bool updateReadPosition, ref int itemsRead)
        {
            int i = 0;
            int countLocal = count;
            lock (thisLock)
            {
                try
                {
                    if (count > iBufferSize)
                    {
                        countLocal = iBufferSize;
                    }

                    // Enough items lie before the write position for one contiguous copy; for
                    // example, write position 6 and count 4 copy slots 2-5.
                    if (iWritePos >= countLocal)
                    {
                        Array.Copy(tBuffer, iWritePos - countLocal, TBuffer, 0, countLocal);
                        itemsRead = countLocal;
                    }
                    else
                    {
                        UInt32 TbufferIndex = 0;

                        // The newest items straddle the end: with size 10, write position 2 and
                        // count 5, i starts at 7, and slots 7-9 then 0-1 are copied.
                        if (bWrapOccured == true)
                        {
                            i = iBufferSize + iWritePos - countLocal;

                            for (; i < iBufferSize; i++)
                            {
                                TBuffer[TbufferIndex] = tBuffer[i];
                                TbufferIndex++;
                            }
                            i = 0;

                            for (; i < iWritePos; i++)
                            {
                                TBuffer[TbufferIndex] = tBuffer[i];
                                TbufferIndex++;
                            }

                            itemsRead = countLocal;
                        }
                        else
                        {
                            // Before any wrap only iWritePos items exist, so fewer than requested
                            // may come back; itemsRead reports how many.
                            Array.Copy(tBuffer, 0, TBuffer, 0, iWritePos);
                            itemsRead = iWritePos;
                        }
                    }


                    // The read position jumps to the write position whatever was copied, and the
                    // completion flag mirrors the wrap flag, so GetUnreadItemsCount then returns
                    // 0.
                    if (updateReadPosition)
                    {
                        iReadPos = iWritePos;
                        bWrappedUnreadItemsReadComplete = bWrapOccured;
                    }

                    return true;
                }
                catch (Exception ex)
                {
                    ErrorHandler.LogError(ex, false);
                }
            }
            return false;
        }

        /// <summary>
        /// This Function reads the "count" number of Unread items from the circular buffer and
        /// Updates the read position automatically. If count is more than the Unread count 
        /// then it reads only unread Items, if count is less than the unread items then read just count items from buffer
        /// </summary>
        public bool ReadUnreadItems(ref T[] TBuffer, int count, ref int itemsRead)
        {
            lock (thisLock)
            {

                try
                {
                    int readCount = 0;

                    int itemsAtEnd = 0;
                    // When set, the read position ends at the write position instead of advancing
                    // by readCount.
                    bool bReadPosUpdated = false;

                    if (count > iBufferSize)
                    {
                        count = iBufferSize;
                    }
                    if (iReadPos <= iWritePos)
                    {
                        if (bWrapOccured)
                        {
                            //Check if the items after the wrap is been read or not
                            if (!bWrappedUnreadItemsReadComplete)
                            {
                                //This case represents the initial stage when the unread items yet to fill at
                                //the end of buffer
                                readCount = iBufferSize;
                                // The first read after a wrap consumes the whole buffer and leaves
                                // the read position at the write position; later reads count only
                                // from there.
                                bWrappedUnreadItemsReadComplete = true;
                                bReadPosUpdated = true;
                            }
                            else
                            {
                                //This case represents the case when the items after the wrap is already been read
                                //so we just need to check the items added after the wrap

                                readCount = iWritePos - iReadPos;
                            }
                        }
                        else
                        {
                            readCount = iWritePos - iReadPos;
                        }
                    }
                    else if (iReadPos > iWritePos)
                    {

                        // Reading across the end consumes the lapped content, so later equal
                        // positions mean nothing new.
                        if (bWrapOccured)
                        {
                            if (!bWrappedUnreadItemsReadComplete)
                            {
                                bWrappedUnreadItemsReadComplete = true;
                            }
                        }
                        readCount = iBufferSize - iReadPos;
                        readCount += iWritePos;
                    }

                    // Nothing unread: success with itemsRead left untouched.
                    if (readCount == 0)
                    {
                        return true;
                    }
                    if ((readCount > iBufferSize) || (readCount < 0))
                    {
                        Logger.WriteMessage("CircularBuffer::GetBufferLatestSamples: number of elements to get from buffer input is invalid");
                        return false;
                    }

                    // A count of -1 means no cap. When the cap cuts readCount, the read position
                    // still jumps to the write position, so the older unread items beyond the cap
                    // are skipped.
                    if (count != -1)
                    {
                        if (readCount > count)
                        {
                            readCount = count;
                            bReadPosUpdated = true;
                        }
                    }

                    // The copy always takes the readCount newest items, ending just before the
                    // write position.
                    if (readCount <= iWritePos)
                    {
                        Array.Copy(tBuffer, iWritePos - readCount, TBuffer, 0, readCount);
                    }
                    else
                    {
                        // Example: with size 10, write position 2 and readCount 5, itemsAtEnd is 3, so
                        // slots 7-9 then 0-1 are copied.
                        itemsAtEnd = readCount - iWritePos;
                        Array.Copy(tBuffer, iBufferSize - itemsAtEnd, TBuffer, 0, itemsAtEnd);
                        Array.Copy(tBuffer, 0, TBuffer, itemsAtEnd, iWritePos);
                    }

                    if (bReadPosUpdated == true)
                    {
                        iReadPos = iWritePos;
                    }
                    else
                    {
                        iReadPos = iReadPos + readCount;
                    }

                    // Advancing can pass the end; for example, size 10, read position 7 and
                    // readCount 6 give 13, which becomes 3, equal to the write position.
                    if (iReadPos > iBufferSize)
                    {
                        iReadPos -= iBufferSize;
                    }
                    else if (iReadPos == iBufferSize)
                    {
                        iReadPos = 0;
                    }

                    itemsRead = readCount;

                    return true;

                }
                catch (Exception ex)
                {
                    ErrorHandler.LogError(ex, false);
                    return false;
                }
            }
        }

        #endregion

        /// <summary>
        /// Resets every slot to default(T) along with both positions and both flags, so counts and
        /// reads behave as for a new buffer.
        /// </summary>
        public void Clear()
        {
            lock (thisLock)
            {
                Array.Clear(tBuffer, 0, iBufferSize);
                iWritePos = 0;
                iReadPos = 0;
                bWrapOccured = false;
                bWrappedUnreadItemsReadComplete = false;
            }
        }
    }
}
