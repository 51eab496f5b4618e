/*
 * Loads and parses a container made of the tags HEAD, EXTF and DATA with a compressed payload, and
 * collects the strings in it with their byte addresses. TryOpen checks the 32-byte header, records
 * the block count and sizes, maps each payload byte through a substitution table, and decompresses
 * the payload. ex_read must then be given those decompressed bytes, because it depends on
 * numberOfBlock set by TryOpen. It parses each block and recurses through tables, lists and trees.
 * Along the way, ex_read_value_string adds strings to columnString and extraInformation at
 * matching indexes. It is steered by state that ex_read_block, ex_read_fields, ex_read_field and
 * ex_read_tree set beforehand.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GameRes.VAAndroid;
using System.Text;
using System.IO;
using WindowsFormsApplication1.Archive;
using GameRes.Compression;
using Newtonsoft.Json;
using GameRes;

namespace WindowsFormsApplication1.Archive.AliceSoft
{
    class ArcEx
    {
        /// <summary>
        /// Maps each encoded payload byte to its decoded value. TryOpen applies it before
        /// decompression.
        /// </summary>
        public byte[] ex_decode_table;

        /// <summary>
        /// The inverse of ex_decode_table: looking up a decoded byte gives its encoded form.
        /// </summary>
        public byte[] ex_decode_table_inv;

        /// <summary>
        /// The decompressed payload from the last TryOpen.
        /// </summary>
        public byte[] decompressBuffer;

        public bool ex_initialized;

        /// <summary>
        /// Compressed and uncompressed payload sizes taken from the DATA header in TryOpen.
        /// </summary>
        public int compressSize;

        public int uncompressSize;

        /// <summary>
        /// Block count from the EXTF header. ex_read uses it for both the array size and the loop.
        /// </summary>
        public int numberOfBlock;

        /// <summary>
        /// Set for each tree leaf from its name. Inside tree blocks, only leaf strings for which it
        /// is true are collected.
        /// </summary>
        public Boolean isMatchTreeString = false;

        /// <summary>
        /// Indexes of fields whose string values are not collected, such as identifier- or
        /// file-like columns. ex_read_fields clears it for every new field list.
        /// </summary>
        public List<uint> IDListIndexTable=new List<uint>();

       
        /// <summary>
        /// Index of the top-level field being read, so that ex_read_field can record it in
        /// IDListIndexTable.
        /// </summary>
        public uint currentIdFieldIndex = 0;

        /// <summary>
        /// Column of the table value being read; ex_read_value_string skips a string when this
        /// column is listed in IDListIndexTable.
        /// </summary>
        public uint currentFieldColumn=0;


        /// <summary>
        /// 文字对照表
        /// </summary>
        public List<string> columnString = new List<string>();

        /// <summary>
        /// 额外信息
        /// </summary>
        public List<AliceSoftExExtra> extraInformation = new List<AliceSoftExExtra>();

        /// <summary>
        /// 母节点
        /// </summary>
        public string masterString;

      

        /// <summary>
        /// 值类型
        /// </summary>
        public EX_VALUE_TYPE masterValueType = EX_VALUE_TYPE.EX_INT;


        /// <summary>
        /// Builds the decode table from each byte's bit count. A byte with an even count is rotated
        /// right by that count, and a byte with an odd count is rotated left by it. For example,
        /// 0x03 has 2 bits and becomes 0xC0, while 0x01 has 1 bit and becomes 0x02.
        /// </summary>
        public ArcEx()
        {
             /* initialize ex_decode_table */
            this.ex_decode_table = new byte[256];
            this.ex_decode_table_inv = new byte[256];

            for (int i=0;i<256;i++)
            {
                
                int v = i;
                int x = v;
                // These three steps count the set bits in parallel: pairs, then nibbles, then the
                // whole byte. x ends at 0–8.
                x = ((x & 0x55) + ((x >> 1) & 0x55));
                x = ((x & 0x33) + ((x >> 2) & 0x33));
                x = ((x & 0x0f) + ((x >> 4) & 0x0f));
                if ((x & 1) == 0)
                {
                    // A rotation by 0 or 8 leaves the byte unchanged, so 0x00 and 0xFF map to
                    // themselves.
                    v = ((v << (8 - x)) | (v >> x)) & 0xff;
                }
                else
                {
                    v = ((v >> (8 - x)) | (v << x)) & 0xff;
                }
                ex_decode_table[i] = (byte)v;
            }

            // Rotation keeps the bit count, so the table is a permutation and every byte gets
            // exactly one inverse.
            for (int i=0;i<256;i++)
            {
                this.ex_decode_table_inv[ex_decode_table[i]] = (byte)i;
            }

            this.ex_initialized = true;
        }

        /* Checks that count items of at least itemSize bytes fit in the rest of the stream */
        private static void ex_check_count(BinaryReader reader, ulong count, ulong itemSize)
        {
            // The remaining byte count is clamped at zero, so a position past the end cannot wrap
            // around in the unsigned value.
            ulong remaining = (ulong)Math.Max(0L, reader.BaseStream.Length - reader.BaseStream.Position);
            // Division avoids overflowing count × itemSize. With 10 bytes left and 4-byte items, a
            // count of 3 throws. An itemSize of 0 never throws.
            if (itemSize != 0 && count > remaining / itemSize)
            {
                throw new Exception("数据超出索引范围");
            }
        }

        /*
 * Reads table fields
 */
        public void ex_read_fields(ref BinaryReader reader, ref EX_TABLE table)
        {
            // Each field takes at least 4 bytes, which limits how large a count is accepted.
            table.nr_fields = reader.ReadUInt32();
            ex_check_count(reader, table.nr_fields, 4);
            table.fields = new EX_FIELD[table.nr_fields];
            IDListIndexTable.Clear();
            for (uint i = 0; i < table.nr_fields; i++)
            {
                // Set before each top-level field. Subfields are read recursively under the same
                // index, so a matching subfield records its enclosing field's index.
                currentIdFieldIndex = i;
                this.ex_read_field(ref reader, ref table.fields[i]);
            }
        }


        /* Reads and checks EX_VALUEs */
        public void ex_read_value(ref BinaryReader reader, ref EX_VALUE value, ref EX_FIELD[] fields, uint nr_fields)
        {
            value.type = (EX_VALUE_TYPE)reader.ReadUInt32();
            this._ex_read_value(ref reader, ref value, ref fields, nr_fields);
        }

        /* Reads and checks tables */
        public void ex_read_table(ref BinaryReader reader, ref EX_TABLE table, ref EX_FIELD[] fields, uint nr_fields)
        {
            // table_layout is static, so a layout chosen while reading one table also applies to
            // every later table, in this instance and any other.
            if (table_layout == Table_layout.TABLE_ROWS_FIRST)
            {
                table.nr_rows = reader.ReadUInt32();
                table.nr_columns = reader.ReadUInt32();
            }
            else
            {
                table.nr_columns = reader.ReadUInt32();
                table.nr_rows = reader.ReadUInt32();
            }

            // In the default layout the column count comes first. If it does not match the field
            // count but the row count does, the two are swapped and the layout switches to rows
            // first. For example, 3 fields with stored values 5 and 3 give 3 columns and 5 rows.
            if (table_layout == Table_layout.TABLE_DEFAULT && table.nr_columns != nr_fields)
            {
                if (table.nr_rows == nr_fields)
                {
                    uint temp = table.nr_columns;
                    table.nr_columns = table.nr_rows;
                    table.nr_rows = temp;
                    table_layout = Table_layout.TABLE_ROWS_FIRST;
                }
                else
                {
                    throw new Exception("属性数量不匹配");
                }
            }
            else if (table.nr_columns != nr_fields)
            {
                throw new Exception("属性数量不匹配");
            }
            // Each cell takes at least 4 bytes for its type, so the rows must fit in rows ×
            // columns × 4 of the remaining bytes.
            ex_check_count(reader, table.nr_rows, (ulong)table.nr_columns * 4);
            table.rows =new List<EX_VALUE[]>();
            for (int i = 0; i < table.nr_rows; i++)
            {
                EX_VALUE[] row = new EX_VALUE[table.nr_columns];
                table.rows.Add(row);
                for (uint j = 0; j < table.nr_columns; j++)
                {
                    // Records the column being read, so that ex_read_value_string can tell whether
                    // this column's strings are skipped.
                    currentFieldColumn = j;
                    // A nested table cell uses its column's subfields as its field list.
                    this.ex_read_value(ref reader, ref table.rows[i][j], ref fields[j].subfields, fields[j].nr_subfields);
                    // Every cell's stored type must equal its column's declared type.
                    if (table.rows[i][j].type != fields[j].type)
                    {
                        throw new Exception("列类型不匹配");
                    }
                }
            }
        }

       /* Reads and checks list nodes */
        public void ex_read_list(ref BinaryReader reader, ref ex_list list)
        {
            list.nr_items = reader.ReadUInt32();
            // Each item needs at least 4 bytes.
            ex_check_count(reader, list.nr_items, 4);
            list.items = new ex_list_item[list.nr_items];
            for (uint i = 0; i < list.nr_items; i++)
            {
                list.items[i].value.type = (EX_VALUE_TYPE)reader.ReadInt32();
                list.items[i].size = reader.ReadUInt32();
                EX_FIELD[] temp_fields = new EX_FIELD[1];
                long pos = reader.BaseStream.Position;
                // A field count of 0 makes a nested table inside a list read its own field
                // definitions.
                this._ex_read_value(ref reader, ref list.items[i].value, ref temp_fields, 0);
                
                // The declared item size must equal exactly the bytes the value consumed.
                if (reader.BaseStream.Position - pos != list.items[i].size)
                {
                    throw new Exception("不正确的LIST ITEM大小");
                }
            }
        }



        public string ex_read_value_string(ref BinaryReader reader)
        {
            // A negative length, or one larger than the remaining bytes, throws before anything is
            // read.
            int nameSize = reader.ReadInt32();
            if (nameSize < 0 || nameSize > reader.BaseStream.Length - reader.BaseStream.Position)
            {
                throw new Exception("无效的字符串长度");
            }
            // address is the position of the string's first byte, after its 4-byte length. It is
            // recorded with MaxLength equal to the byte count, not the character count.
            long address = reader.BaseStream.Position;
            byte[] stringBytes=reader.ReadBytes(nameSize);

            string text = Encoding.GetEncoding(932).GetString(stringBytes);
            // Whether a string is collected depends on the type of its top-level block. Only table
            // and tree blocks collect anything.
            switch (this.masterValueType)
            {
                case EX_VALUE_TYPE.EX_TABLE:
                    #region 文本匹配
                    if (nameSize!=0)
                    {
                       // Nothing is collected inside blocks whose name contains any of these four
                       // titles, and no text containing ★ or ☆ is collected.
                       if (!masterString.Contains("立ち絵情報")
                       && !masterString.Contains("ＵＲイベントヒント情報")
                       && !masterString.Contains("敵データ")
                       && !masterString.Contains("プレイヤーデータ")
                       && !text.Contains("★")
                       && !text.Contains("☆"))
                        {  
                            
                            bool skip=false;

                            //如果已经存在这个位置就跳过                      
                            for (int i = 0; i < IDListIndexTable.Count; i++) 
                            {
                                if (IDListIndexTable[i]==this.currentFieldColumn)
                                {
                                    skip = true;
                                    break;
                                }
                                
                            }
                            if (skip==true)
                            {
                                // This break leaves the outer switch, so the string is returned
                                // unrecorded.
                                break;
                            }

                            // The extra record and the text are always added together, so
                            // extraInformation[i] describes columnString[i].
                            AliceSoftExExtra extra  = new AliceSoftExExtra();
                            extra.Address = address;
                            extra.MaxLength = nameSize;
                            extra.MasterNode = masterString;
                            extraInformation.Add(extra);
 
                            // Embedded NUL characters are removed from the collected text, and the
                            // text returned to the caller is stripped the same way. The recorded
                            // MaxLength still counts the original bytes.
                            if (text.Contains("\0"))
                            {
                                text=text.Replace("\0","");
                            }
                            columnString.Add(text);
                        }
                      }
                    #endregion
                    break;
                case EX_VALUE_TYPE.EX_TREE:
                      //有些值在叶子节点有，但是长度为0
                      if (nameSize != 0 && isMatchTreeString == true)
                        {       
                       // Tree strings are collected only when they are non-empty and the current
                       // leaf name matched isMatchTreeLeafName.
                       AliceSoftExExtra extra = new AliceSoftExExtra();
                            extra.Address = address;
                            extra.MaxLength = nameSize;
                            extra.MasterNode = masterString;
                            extraInformation.Add(extra);

                            if (text.Contains("\0"))
                            {
                                text = text.Replace("\0", "");
                }
                            columnString.Add(text);
                        }
                    break;
            }

          
            return text;
        }

        /* Reads a specific type of value */
        public void _ex_read_value(ref BinaryReader reader, ref EX_VALUE value, ref EX_FIELD[] fields, uint nr_fields)
        {
            switch (value.type)
            {
                case EX_VALUE_TYPE.EX_INT:
                    {
                        value.i = reader.ReadInt32();
                        return;
                    }
                case EX_VALUE_TYPE.EX_FLOAT:
                    {
                        value.f = reader.ReadSingle();
                        return;
                    }
                case EX_VALUE_TYPE.EX_STRING:
                    {
                        value.s=ex_read_value_string(ref reader); 
                        return;
                    }
                case EX_VALUE_TYPE.EX_TABLE:
                    {
                        // A nested table value starts out empty and is filled by one of the two
                        // paths below.
                        value.t = new EX_TABLE();

                        // A field count of 0 means the table carries its own field definitions.
                        // ex_read_fields clears IDListIndexTable, so the outer list is copied
                        // first and restored once this table has been read.
                        if (nr_fields == 0)
                        {
                            // The enclosing table's skip list comes back once this table is read.
                            var outerIndexTable = new List<uint>(IDListIndexTable);
                            ex_read_fields(ref reader, ref value.t);
                            ex_read_table(ref reader, ref value.t, ref value.t.fields, value.t.nr_fields);
                            IDListIndexTable = outerIndexTable;
                        }
                        else
                        {
                            // Otherwise the table reuses the field definitions passed down from
                            // the enclosing column.
                            ex_read_table(ref reader, ref value.t, ref fields, nr_fields);
                        }
                        return;
                    }
                case EX_VALUE_TYPE.EX_LIST:
                    {
                        value.list = new ex_list();
                        this.ex_read_list(ref reader, ref value.list);
                        return;
                    }
                default:
                    {
                        throw new Exception("未处理的Value类型");
                    }

            }
        }

       /*
        * Reads and checks individual table fields
       */
        public void ex_read_field(ref BinaryReader reader, ref EX_FIELD field)
        {
            // A field may only be of type 1–4 (int, float, string or table). Lists and trees are
            // rejected here.
            field.type = (EX_VALUE_TYPE)(reader.ReadInt32());
            if (field.type < EX_VALUE_TYPE.EX_INT || field.type > EX_VALUE_TYPE.EX_TABLE)
            {
                throw new Exception("未知属性");
            }
            field.name = this.ex_read_string(ref reader);
            // String fields whose names contain any of the substrings below put their index in the
            // skip list. The match is case-sensitive and checks substrings, so a name matching
            // several of them adds the index more than once, which only affects membership.
            if (field.name.Contains("id") && field.type == EX_VALUE_TYPE.EX_STRING) {
                IDListIndexTable.Add(this.currentIdFieldIndex);
            }
            if (field.name.Contains("fileName") && field.type == EX_VALUE_TYPE.EX_STRING)
            {
                IDListIndexTable.Add(this.currentIdFieldIndex);
            }
            if (field.name.Contains("scene") && field.type == EX_VALUE_TYPE.EX_STRING)
            {
                IDListIndexTable.Add(this.currentIdFieldIndex);
            }
            if (field.name.Contains("type") && field.type == EX_VALUE_TYPE.EX_STRING)
            {
                IDListIndexTable.Add(this.currentIdFieldIndex);
            }
            if (field.name.Contains("image") && field.type == EX_VALUE_TYPE.EX_STRING)
            {
                IDListIndexTable.Add(this.currentIdFieldIndex);
            }
            if (field.name.Contains("event") && field.type == EX_VALUE_TYPE.EX_STRING)
            {
                IDListIndexTable.Add(this.currentIdFieldIndex);
            }
            if (field.name.Contains("command") && field.type == EX_VALUE_TYPE.EX_STRING)
            {
                IDListIndexTable.Add(this.currentIdFieldIndex);
            }
            if (field.name.Contains("target") && field.type == EX_VALUE_TYPE.EX_STRING)
            {
                IDListIndexTable.Add(this.currentIdFieldIndex);
            }
            if (field.name.Contains("ボタン名") && field.type == EX_VALUE_TYPE.EX_STRING)
            {
                IDListIndexTable.Add(this.currentIdFieldIndex);
            }
            if (field.name.Contains("ビティファイル名") && field.type == EX_VALUE_TYPE.EX_STRING)
            {
                IDListIndexTable.Add(this.currentIdFieldIndex);
            }
            if (field.name.Contains("name") && field.type == EX_VALUE_TYPE.EX_STRING)
            {
                IDListIndexTable.Add(this.currentIdFieldIndex);
            }
           
            // Both flags must be 0 or 1. A default value is read whenever has_value is nonzero,
            // before that check runs.
            field.has_value = reader.ReadInt32();
            field.is_index = reader.ReadInt32();  // 序列
            if (field.has_value != 0)
            {
                field.value.type = field.type;
                EX_FIELD[] fields = new EX_FIELD[0];
                this._ex_read_value(ref reader, ref field.value, ref fields, 0);
            }
            if (field.has_value != 0 && field.has_value != 1)
            {
                throw new Exception("属性不匹配");
            }
            if (field.is_index != 0 && field.is_index != 1)
            {
                throw new Exception("属性不匹配");
            }
            // Only table fields have subfields. At most 255 are allowed, and each is read
            // recursively.
            if (field.type == EX_VALUE_TYPE.EX_TABLE)
            {
                field.nr_subfields = reader.ReadUInt32();
                if (field.nr_subfields > 0xff)
                {
                    throw new Exception("子属性过多");
                }
                field.subfields = new EX_FIELD[field.nr_subfields];
                for (uint i = 0; i < field.nr_subfields; i++)
                {
                    this.ex_read_field(ref reader, ref field.subfields[i]);
                }
            }
        }
 
       /* Reads a pascal string */
        public string buffer_read_pascal_string(ref BinaryReader reader)
        {
            // The string is a 4-byte signed length followed by that many bytes, decoded with code
            // page 932. The length is checked against the remaining bytes before reading.
            int length = reader.ReadInt32();
            if (length < 0 || length > reader.BaseStream.Length - reader.BaseStream.Position)
            {
                throw new Exception("无效的字符串长度");
            }
            byte[] bytes = reader.ReadBytes(length);

            return Encoding.GetEncoding(932).GetString(bytes);
        }

        /* Reads a string */
        public string ex_read_string(ref BinaryReader reader)  // ex_read_pascal_string
        {
            return buffer_read_pascal_string(ref reader);
        }


        /// <summary>
        /// 匹配内容
        /// </summary>
        /// <param name="leafname"></param>
        /// <returns></returns>
        public bool isMatchTreeLeafName(string leafname)
        {
            // An exact, case-sensitive match against five leaf names. A name such as "Text" does
            // not match.
            if (leafname.Equals("text") || leafname.Equals("sub") || leafname.Equals("name") || leafname.Equals("desc")
                || leafname.Equals("title"))
            {
                return true;
            }
            return false;
        }

       /* Reads and checks tree node */
        public void ex_read_tree(ref BinaryReader reader, ref ex_tree tree)
        {
            // A tree node is a name and a 0/1 leaf flag, followed either by a child list or by a
            // leaf. Any other flag value throws.
            tree.name = ex_read_string(ref reader);
            uint leaf_flag = reader.ReadUInt32();
            if (leaf_flag > 1)
            {
                throw new Exception("tree->is_leaf is not a boolean:");
            }
            tree.is_leaf = (leaf_flag != 0);
            if (!tree.is_leaf)
            {
                tree.nr_children = reader.ReadUInt32();
                // Each child needs at least 4 bytes.
                ex_check_count(reader, tree.nr_children, 4);
                tree.children = new ex_tree[tree.nr_children];
                for (uint i = 0; i < tree.nr_children; i++)
                {
                    this.ex_read_tree(ref reader, ref tree.children[i]);
                }
            }
            else
            {
                tree.leaf.value.type = (EX_VALUE_TYPE)reader.ReadInt32();
                // The leaf size covers the leaf name and value. That is why start_position is
                // taken before the name is read.
                tree.leaf.size = reader.ReadUInt32();
                long start_position = reader.BaseStream.Position; 
                tree.leaf.name = this.ex_read_string(ref reader);
                // Set before the value is read, so that ex_read_value_string can decide whether to
                // collect this leaf's string.
                isMatchTreeString = isMatchTreeLeafName(tree.leaf.name);
                EX_FIELD[] temp_fields = new EX_FIELD[1];
                
                this._ex_read_value(ref reader, ref tree.leaf.value, ref temp_fields, 0);
                
                if (reader.BaseStream.Position - start_position != tree.leaf.size)
                {
                    throw new Exception("Incorrect size for leaf nod");
                }
                // Every leaf must be followed by a 4-byte zero.
                if (reader.ReadInt32() != 0)
                {
                    throw new Exception(string.Format("Expected 0 after leaf node:{0}", reader.BaseStream.Position));
                }
            }
        }
     
       /*
        * Reads and checks ex blocks
       */
        public void ex_read_block(ref BinaryReader reader, ref ex_block block)
        {
            // A block may be of type 1–6, unlike a field, which is limited to 1–4.
            block.val.type=(EX_VALUE_TYPE)reader.ReadInt32();
            if (block.val.type < EX_VALUE_TYPE.EX_INT || block.val.type > EX_VALUE_TYPE.EX_TREE)
            {
                throw new Exception("不支持的文件格式 ");
            }
            // The size counts from after this field to the end of the value, name included, and
            // must fit in the remaining bytes.
            block.size = reader.ReadUInt32();
            if (block.size > reader.BaseStream.Length - reader.BaseStream.Position) {
                throw new Exception("数据超出索引范围");
            }
            long start_position = reader.BaseStream.Position;
            block.name = this.ex_read_string(ref reader);
            switch (block.val.type)
            {
                case EX_VALUE_TYPE.EX_INT:
                    {
                        // Every branch sets masterValueType. Strings are collected only under
                        // table and tree blocks.
                        masterValueType = EX_VALUE_TYPE.EX_INT;
                        block.val.i = reader.ReadInt32();
                        break;
                    }
                case EX_VALUE_TYPE.EX_FLOAT:
                    {
                        masterValueType = EX_VALUE_TYPE.EX_FLOAT;
                        block.val.f = reader.ReadSingle();
                        break;
                    }
                case EX_VALUE_TYPE.EX_STRING:
                    {
                        masterValueType = EX_VALUE_TYPE.EX_STRING;
                        block.val.s = this.buffer_read_pascal_string(ref reader);
                        break;
                    }
                case EX_VALUE_TYPE.EX_TABLE:
                    { 

                        // Only table and tree blocks update masterString. Other block types keep
                        // the previous block's name.
                        masterString = block.name;  //顶级节点
                        if (masterString.Contains("\0"))
                        {
                            masterString = masterString.Replace("\0","");
                        }
                        masterValueType = block.val.type;
                        block.val.t = new EX_TABLE();
                        this.ex_read_fields(ref reader, ref block.val.t);
                        this.ex_read_table(ref reader, ref block.val.t, ref block.val.t.fields, block.val.t.nr_fields);
                        
                        break;
                    }
                case EX_VALUE_TYPE.EX_LIST:
                    {
                        masterValueType = block.val.type;
                        block.val.list = new ex_list();
                        this.ex_read_list(ref reader, ref block.val.list);
                        break;
                    }
                case EX_VALUE_TYPE.EX_TREE:
                    {  
                        masterString = block.name;  //顶级节点
                        if (masterString.Contains("\0"))
                        {
                            masterString = masterString.Replace("\0", "");
                        }
                        masterValueType = block.val.type;
                        block.val.tree = new ex_tree[1];
                        this.ex_read_tree(ref reader, ref block.val.tree[0]);
                     
                        break;
                    }
            }
            // The bytes consumed must match the declared size exactly, which catches a misparsed
            // block.
            if (reader.BaseStream.Position - start_position != block.size)
            {
                throw new Exception("Incorrect block size");
            }
        }

      /* read ex */
        public ex ex_read(byte[] decompressBuffer) {
            // Relies on numberOfBlock from an earlier TryOpen. The decompressBuffer argument
            // should be the array that TryOpen returned.
            ex ex = new ex();
            ex.nr_blocks =numberOfBlock;

             BinaryReader reader = new BinaryReader(new MemoryStream(decompressBuffer));
            if (numberOfBlock < 0)
            {
                throw new Exception("数据超出索引范围");
            }
            // Each block needs at least 4 bytes.
            ex_check_count(reader, (ulong)numberOfBlock, 4);
                       ex.blocks = new ex_block[ex.nr_blocks];
            for (uint i = 0; i < numberOfBlock; i++)
            {
                ex_read_block(ref reader, ref ex.blocks[i]);
            }
            
            reader.Close();
            
            return ex;
        }

       /* Opens an ex file and returns its decoded, decompressed data */
        public byte[] TryOpen(string filePath)
        {

            // The header is 32 bytes: HEAD, the header size, EXTF, the timestamp, the block count,
            // DATA, the compressed size and the uncompressed size, each 4 bytes. The header size
            // and timestamp are read but not used.
            byte[] buffer = File.ReadAllBytes(filePath);
            BinaryReader reader = new BinaryReader(new MemoryStream(buffer));

            if (!Encoding.ASCII.GetString(reader.ReadBytes(4)).Equals("HEAD"))
            {
                throw new Exception("不支持的文件格式 ");
            }

            reader.ReadInt32(); //headerSize


            if (!Encoding.ASCII.GetString(reader.ReadBytes(4)).Equals("EXTF"))
            {
                throw new Exception("不支持的文件格式 ");
            }
            reader.ReadInt32(); //timeStamp

            numberOfBlock = reader.ReadInt32();

            if (!Encoding.ASCII.GetString(reader.ReadBytes(4)).Equals("DATA"))
            {
                throw new Exception("不支持的文件格式 ");
            }

            this.compressSize = reader.ReadInt32(); //compressSize
            this.uncompressSize = reader.ReadInt32(); //originalSize

            // Negative counts or sizes, or a compressed size larger than the bytes after the
            // header, are rejected before the buffer is changed.
            if (numberOfBlock < 0 || this.uncompressSize < 0 || this.compressSize < 0
                || this.compressSize > reader.BaseStream.Length - reader.BaseStream.Position)
            {
                throw new Exception("不支持的文件格式 ");
            }

            /*Decode*/
            for (int i = 0; i < this.compressSize; i++)
            {
                // Decodes the payload in place through ex_decode_table. The reader is not
                // advanced, so every index is measured from byte 32, the end of the header.
                buffer[reader.BaseStream.Position+i] = this.ex_decode_table[buffer[reader.BaseStream.Position + i]];
            }

            byte[] decompressBuffer;
           
            /* try to uncompress */
            using (ZLibStream stream = new ZLibStream(new MemoryStream(buffer, 32, buffer.Length - 32, false), CompressionMode.Decompress, true))
            using (MemoryStream output = new MemoryStream())
            {
                // Reads until uncompressSize bytes have been produced or the stream ends, in
                // chunks of at most 81920. For example, 200000 bytes arrive as 81920, 81920 and
                // 36160.
                byte[] chunk = new byte[81920];
                int remaining = this.uncompressSize;
                while (remaining > 0)  //Read
                {
                    int read = stream.Read(chunk, 0, Math.Min(chunk.Length, remaining));
                    if (read <= 0)
                    {
                        break;
                    }
                    output.Write(chunk, 0, read);
                    remaining -= read;
                }
                // Ending with fewer bytes than the header declared throws.
                if (remaining != 0)
                {
                    throw new Exception("解压缩出错 ");
                }
                decompressBuffer = output.ToArray();
            }


            this.decompressBuffer = decompressBuffer;
            
            return decompressBuffer;
        }

        /// <summary>
        /// Shared by every ArcEx instance and kept between files. Nothing here resets it to
        /// TABLE_DEFAULT after ex_read_table switches it.
        /// </summary>
        public static Table_layout table_layout;


        /// <summary>
        /// A column definition. value is filled only when has_value is nonzero, and subfields are
        /// read only for table fields.
        /// </summary>
        public struct EX_FIELD
        {
            public EX_VALUE_TYPE type;
            public string name;
            public int has_value;
            public EX_VALUE value;
            public int is_index;
            public uint nr_subfields;
            public EX_FIELD[] subfields;
        }

        /// <summary>
        /// Values as stored in the file.
        /// </summary>
        public enum EX_VALUE_TYPE
        {
            EX_INT = 1,
            EX_FLOAT = 2,
            EX_STRING = 3,
            EX_TABLE = 4,
            EX_LIST = 5,
            EX_TREE = 6
        }

        public enum Table_layout
        {
            TABLE_DEFAULT = 0,
            TABLE_COLUMNS_FIRST,
            TABLE_ROWS_FIRST
        }

        /// <summary>
        /// rows holds nr_rows arrays of nr_columns values. The values in column j follow fields[j].
        /// </summary>
        public struct EX_TABLE
        {
            public uint nr_fields;
            public EX_FIELD[] fields;
            public uint nr_columns;
            public uint nr_rows;
            public  List<EX_VALUE []> rows;
        }

        /// <summary>
        /// Holds one value. type tells which member is filled; the others keep their default
        /// values.
        /// </summary>
        public struct EX_VALUE
        {
            public EX_VALUE_TYPE type;
            public int i;
            public float f;
            public string s;
            public EX_TABLE t;
            public ex_list list;
            public ex_tree[] tree;
           
        }

        public struct EX_BLOCK
        {
            public int size;
            public string name;
            public EX_VALUE val;
        }

        /// <summary>
        /// A top-level block. size covers the name and value.
        /// </summary>
        public struct ex_block
        {
            public UInt32 size;
            public string name;
            public EX_VALUE val;
        }

        public struct ex_list_item
        {
            public UInt32 size;
            public EX_VALUE value;
        }

        public struct ex_list
        {
            public UInt32 nr_items;
            public ex_list_item[] items;
        }

        /// <summary>
        /// children is used when is_leaf is false, and leaf is used when it is true.
        /// </summary>
        public struct ex_tree
        {
            public string name;
            public bool is_leaf;
            public UInt32 nr_children;
            public ex_tree[] children;
            public ex_leaf leaf;
        }
        public struct ex_leaf
        {
            public UInt32 size;
            public string name;
            public EX_VALUE value;
           
        }
        /// <summary>
        /// The parse result: one ex_block for each block declared in the header.
        /// </summary>
        public struct ex
        {
            public int nr_blocks;
            public ex_block[] blocks;
        }
    }
}
