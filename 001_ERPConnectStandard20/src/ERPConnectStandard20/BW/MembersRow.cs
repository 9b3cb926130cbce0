/*
 * Typed row for MembersDataTable. Each string property reads or writes one of the table's four
 * columns: member name, unique name, parent unique name and caption. Each IsXNull/SetXNull pair
 * tests for, or stores, DBNull in the matching column.
 */
using System;
using System.Data;

namespace ERPConnect.BW
{
	/// <summary>
	/// Tells the debugger to step over these simple accessors.
	/// </summary>
	[System.Diagnostics.DebuggerStepThrough()]
	public class MembersRow : DataRow
	{
        private MembersDataTable tableMembers;

        /// <summary>
        /// Rows come from MembersDataTable.NewRowFromBuilder, which passes the DataRowBuilder here.
        /// </summary>
        internal MembersRow(DataRowBuilder rb)
            : base(rb)
        {
            // Keeps the owning table, cast to its typed class, so every accessor can use its
            // cached column references.
            tableMembers = ((MembersDataTable)(this.Table));
		}

        public string MemberName
        {
            get
            {
                try
                {
                    // A DBNull value fails the string cast, and that InvalidCastException is
                    // rethrown as a StrongTypingException, so callers should check
                    // IsMemberNameNull first.
                    return ((string)(this[tableMembers.MemberNameColumn]));
                }
                catch (InvalidCastException e)
                {
                    throw new StrongTypingException("", e);
                }
            }
            set { this[tableMembers.MemberNameColumn] = value; }
        }

		public string UniqueName
		{
			get
			{
				try
				{
					return ((string)(this[tableMembers.UniqueNameColumn]));
				}
				catch (InvalidCastException e)
				{
					throw new StrongTypingException("",e);
				}
			}
			set
			{
				this[tableMembers.UniqueNameColumn] = value;
			}
		}

		public string ParentUniqueName
		{
			get
			{
				try
				{
					return ((string)(this[tableMembers.ParentUniqueNameColumn]));
				}
				catch (InvalidCastException e)
				{
					throw new StrongTypingException("",e);
				}
			}
			set
			{
				this[tableMembers.ParentUniqueNameColumn] = value;
			}
		}

        public string MemberCaption
        {
            get
            {
                try
                {
                    return ((string)(this[tableMembers.MemberCaptionColumn]));
                }
                catch (InvalidCastException e)
                {
                    throw new StrongTypingException("", e);
                }
            }
            set { this[tableMembers.MemberCaptionColumn] = value; }
        }

        /// <summary>
        /// Use this before reading MemberName to avoid a StrongTypingException on a DBNull value.
        /// </summary>
        public bool IsMemberNameNull()
        {
            return IsNull(tableMembers.MemberNameColumn);
        }

        public void SetMemberNameNull()
        {
            // Stores DBNull, so a later read of MemberName throws until the column is set again.
            this[tableMembers.MemberNameColumn] = Convert.DBNull;
        }

        public bool IsUniqueNameNull()
        {
            return IsNull(tableMembers.UniqueNameColumn);
        }

        public void SetUniqueNameNull()
        {
            this[tableMembers.UniqueNameColumn] = Convert.DBNull;
        }

        public bool IsParentUniqueNameNull()
        {
            return IsNull(tableMembers.ParentUniqueNameColumn);
        }

        public void SetParentUniqueNameNull()
        {
            this[tableMembers.ParentUniqueNameColumn] = Convert.DBNull;
        }

        public bool IsMemberCaptionNull()
        {
            return IsNull(tableMembers.MemberCaptionColumn);
        }

        public void SetMemberCaptionNull()
        {
            this[tableMembers.MemberCaptionColumn] = Convert.DBNull;
        }
	}
}
