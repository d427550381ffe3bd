/*
 * Maps one row of the Orders table to a LINQ to SQL entity that holds per-shift cash figures: a
 * shift number, a closed flag, pay-in and pay-out amounts, running totals and an edit stamp. A
 * setter acts only when the new value differs from its backing field. It then raises
 * PropertyChanging before the write and PropertyChanged after it, so a DataContext tracking the
 * object can keep the old state and mark the row as modified. The database generates Id and copies
 * it back on insert, so new rows leave it unset.
 */
using System;
using System.ComponentModel;
using System.Data.Linq.Mapping;

namespace Resto.Front.Api.Spark130.FFD12.Plugin.OrdersStorage
{
    /// <summary>
    /// LINQ to SQL binds this class to the Orders table. The Column attributes name backing fields
    /// through Storage, so rows loaded from the database are written straight into those fields
    /// without going through the setters or raising events.
    /// </summary>
    [Table(Name = "Orders")]
    public class Orders : INotifyPropertyChanging, INotifyPropertyChanged
    {
        private int _Id;

        private int _ShiftNumber;

        private bool _ShiftClose;

        private decimal _PayIn;

        private decimal _PayOut;

        private decimal _TotalPayIn;

        private decimal _TotalCashFromKKT;

        private long _EditTimeStamp;

        public Orders()
        {
        }

        /// <summary>
        /// Identity primary key. IsDbGenerated keeps it out of INSERT statements, and
        /// AutoSync.OnInsert copies the generated value into _Id once the insert is submitted, so a
        /// new instance reads 0 until then.
        /// </summary>
        [global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_Id", AutoSync=AutoSync.OnInsert, DbType="Int NOT NULL IDENTITY", IsPrimaryKey=true, IsDbGenerated=true)]
        public int Id
        {
            get
            {
                return this._Id;
            }
            set
            {
                // Assigning the current value changes nothing and raises no events, so an
                // untouched entity is not reported as changed.
                if ((this._Id != value))
                {
                    // The changing notification must come before the field write, because a
                    // listener that snapshots original values at that moment would otherwise
                    // record the new value as the original.
                    this.SendPropertyChanging();
                    this._Id = value;
                    this.SendPropertyChanged("Id");
                }
            }
        }
        
        [global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_ShiftNumber", DbType="Int NOT NULL")]
        public int ShiftNumber
        {
            get
            {
                return this._ShiftNumber;
            }
            set
            {
                if ((this._ShiftNumber != value))
                {
                    this.SendPropertyChanging();
                    this._ShiftNumber = value;
                    this.SendPropertyChanged("ShiftNumber");
                }
            }
        }
        
        /// <summary>
        /// Stored as a non-nullable bit, so every row is either flagged or not; a new instance
        /// starts as false.
        /// </summary>
        [global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_ShiftClose", DbType="Bit NOT NULL")]
        public bool ShiftClose
        {
            get
            {
                return this._ShiftClose;
            }
            set
            {
                if ((this._ShiftClose != value))
                {
                    this.SendPropertyChanging();
                    this._ShiftClose = value;
                    this.SendPropertyChanged("ShiftClose");
                }
            }
        }
        
        /// <summary>
        /// All money columns are Decimal(29,4): the database keeps four digits after the point for
        /// each amount.
        /// </summary>
        [global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_PayIn", DbType="Decimal(29,4) NOT NULL")]
        public decimal PayIn
        {
            get
            {
                return this._PayIn;
            }
            set
            {
                if ((this._PayIn != value))
                {
                    this.SendPropertyChanging();
                    this._PayIn = value;
                    this.SendPropertyChanged("PayIn");
                }
            }
        }
        
        [global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_PayOut", DbType="Decimal(29,4) NOT NULL")]
        public decimal PayOut
        {
            get
            {
                return this._PayOut;
            }
            set
            {
                if ((this._PayOut != value))
                {
                    this.SendPropertyChanging();
                    this._PayOut = value;
                    this.SendPropertyChanged("PayOut");
                }
            }
        }
        
        [global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_TotalPayIn", DbType="Decimal(29,4) NOT NULL")]
        public decimal TotalPayIn
        {
            get
            {
                return this._TotalPayIn;
            }
            set
            {
                if ((this._TotalPayIn != value))
                {
                    this.SendPropertyChanging();
                    this._TotalPayIn = value;
                    this.SendPropertyChanged("TotalPayIn");
                }
            }
        }
        
        [global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_TotalCashFromKKT", DbType="Decimal(29,4) NOT NULL")]
        public decimal TotalCashFromKKT
        {
            get
            {
                return this._TotalCashFromKKT;
            }
            set
            {
                if ((this._TotalCashFromKKT != value))
                {
                    this.SendPropertyChanging();
                    this._TotalCashFromKKT = value;
                    this.SendPropertyChanged("TotalCashFromKKT");
                }
            }
        }
        
        /// <summary>
        /// A 64-bit integer with no unit or meaning given to it in this class; code that writes and
        /// code that reads it must agree on one.
        /// </summary>
        [global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_EditTimeStamp", DbType="BigInt NOT NULL")]
        public long EditTimeStamp
        {
            get
            {
                return this._EditTimeStamp;
            }
            set
            {
                if ((this._EditTimeStamp != value))
                {
                    this.SendPropertyChanging();
                    this._EditTimeStamp = value;
                    this.SendPropertyChanged("EditTimeStamp");
                }
            }
        }
        
        /// <summary>
        /// A change tracker subscribes here to learn that an entity is about to change, before any
        /// field is written.
        /// </summary>
        public event PropertyChangingEventHandler PropertyChanging;
        
        public event PropertyChangedEventHandler PropertyChanged;
        
        /// <summary>
        /// Copies the delegate into a local before the null check, so a handler removed on another
        /// thread between the check and the call cannot cause a call on null.
        /// </summary>
        protected virtual void SendPropertyChanging()
        {
            PropertyChangingEventHandler h = this.PropertyChanging;
            if ((h != null))
            {
                // Every property passes the same args object with an empty property name, so
                // handlers learn that some property is about to change but not which one.
                h(this, emptyChangingEventArgs);
            }
        }
        
        /// <summary>
        /// Unlike the changing event, this builds new args for each call and carries the actual
        /// property name, for example "PayIn".
        /// </summary>
        protected virtual void SendPropertyChanged(String propertyName)
        {
            PropertyChangedEventHandler h = this.PropertyChanged;
            if ((h != null))
            {
                h(this, new PropertyChangedEventArgs(propertyName));
            }
        }
        /// <summary>
        /// Static, so it is created once when the type initialises, before any instance can raise
        /// an event; its place after the methods does not matter.
        /// </summary>
        private static PropertyChangingEventArgs emptyChangingEventArgs = new PropertyChangingEventArgs(String.Empty);
    }
}
