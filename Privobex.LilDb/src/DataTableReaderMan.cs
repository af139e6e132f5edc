/*
 * Gives read access to one table's rows over a view accessor that starts at the first row. Rows
 * vary in length, so enumeration walks them in order, adding each row's reported length to the
 * offset. The indexer instead jumps straight to an offset taken from a RowReference. This reader
 * owns the accessor and releases it in Dispose.
 */
using System.IO.MemoryMappedFiles;
using Privobex.LilDb.Schemas;

namespace Privobex.LilDb
{
    public partial class DataTableReaderMan<TRow> : IDisposable where TRow : ILilDataRow<TRow>
    {
        private readonly MemoryMappedViewAccessor view;
        private readonly SchemaTableFlags flags;
        private readonly LilDataRowTableMetadata metadata;
        private bool disposed;

        internal DataTableReaderMan(TableReaderInitializer initializer)
        {
            this.view = initializer.View;
            this.RowCount = initializer.RowCount;
            this.flags = initializer.Flags;
            this.metadata = initializer.Metadata;
        }

        public TRow this[RowReference rowReference]
        {
            get
            {
                ObjectDisposedException.ThrowIf(this.disposed, this);
                return this.ReadRow(rowReference.Offset);
            }
        }

        public int RowCount { get; }

        /// <summary>
        /// Because this is an iterator, the disposed check runs when enumeration starts, not when
        /// the method is called. Example: rows of 10 and 14 bytes are read at offsets 0 and 10, and
        /// a third would start at 24.
        /// </summary>
        public IEnumerable<TRow> EnumerateRows()
        {
            ObjectDisposedException.ThrowIf(this.disposed, this);

            long offset = 0;
            for (int i = 0; i < this.RowCount; i++)
            {
                yield return this.ReadRow(offset, out int rowLength);
                offset += rowLength;
            }
        }

        public IEnumerable<RowWithReference<TRow>> EnumerateFullRows()
        {
            ObjectDisposedException.ThrowIf(this.disposed, this);

            long offset = 0;
            for (int i = 0; i < this.RowCount; i++)
            {
                yield return new RowWithReference<TRow>(new RowReference(offset), this.ReadRow(offset, out int rowLength));
                offset += rowLength;
            }
        }

        public virtual void Dispose()
        {
            if (!this.disposed)
            {
                this.view.Dispose();
                this.disposed = true;
            }
        }

        private protected TRow ReadRow(long offset)
        {
            return this.ReadRow(offset, out _);
        }
    }
}
