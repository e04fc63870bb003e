/*
 * Wraps a record file reached through a handle from BIsoWrap, exposing the current record's fields
 * and whole-file scans over its records. Each scan sets nCurRecord to each record number in turn,
 * then reads field names and texts by index, so every field read depends on that shared
 * current-record position. Setting the position checks the library's error code and throws, and
 * the scans catch that per record, either collecting Error entries or skipping the record. Static
 * Save methods copy record buffers into a StreamWriter to build a filtered or edited copy. Open
 * sets the handle all other members pass to the library, and Close releases it.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace CaltaTro
{
    [Obsolete]
    public class CaltaTro
    {
        /// <summary>
        /// Handle from BISO_Create that is passed to every library call; IntPtr.Zero means nothing
        /// is open, which Open and Close check before closing.
        /// </summary>
        IntPtr isoObj;
        public CaltaTro()
        {
        }

        /// <summary>
        /// Minimum time between progress reports in CheckFile and GetScheme, so a scan reports at
        /// most about once per second.
        /// </summary>
        TimeSpan reportInterval = new TimeSpan(0, 0, 1);

        public void SetSeparators(char fldSep, char recSep)
        {
            BIsoWrap.BISO_SetSeparator(isoObj, fldSep, recSep);
        }

        /// <summary>
        /// Returns one two-element array per field of the current record, name first and text
        /// second, in field order; a record with three fields yields three pairs.
        /// </summary>
        public List<string[]> GetCurRecordArrays()
        {
            string[][] result = new string[nFieldCount][];
            for (int i = 0; i < nFieldCount; i++)
            {
                result[i] = new string[] { this.get_sFieldName(i), this.get_sFieldText(i) };
            }
            return new List<string[]>(result);
        }
        
        /// <summary>
        /// Collects the texts of all fields in the current record whose name matches exactly and
        /// case-sensitively, in field order, with duplicates kept.
        /// </summary>
        public List<string> GetFieldsByName(string name)
        {
            List<string> result = new List<string>();
            for (int i = 0; i < nFieldCount; i++)
            {
                if (this.get_sFieldName(i) == name)
                    result.Add(this.get_sFieldText(i));
            }
            return result;
        }

        /// <summary>
        /// Works like GetFieldsByName but skips a text already collected, keeping first-occurrence
        /// order; the Contains check scans the list once per match.
        /// </summary>
        public List<string> GetDistinctFieldsByName(string name)
        {
            List<string> result = new List<string>();
            for (int i = 0; i < nFieldCount; i++)
            {
                if (this.get_sFieldName(i) == name && !result.Contains(this.get_sFieldText(i)))
                    result.Add(this.get_sFieldText(i));
            }
            return result;
        }

        /// <summary>
        /// Puts a space before each matching text, so texts "a" and "b" give " a b", and no match
        /// gives an empty string.
        /// </summary>
        public string GetConcatenatedFieldsByName(string name)
        {
            List<string> founds = GetFieldsByName(name);
            string concatenatedFields = "";
            foreach (string item in founds)
	        {
		        concatenatedFields += " " + item;
	        }
            return concatenatedFields;
        }

        /// <summary>
        /// Uses the same matching as GetFieldsByName, returned as a StringCollection.
        /// </summary>
        public StringCollection GetFieldsByNameStringCollection(string name)
        {
            StringCollection result = new StringCollection();
            for (int i = 0; i < nFieldCount; i++)
            {
                if (this.get_sFieldName(i) == name)
                    result.Add(this.get_sFieldText(i));
            }
            return result;
        }

        /// <summary>
        /// Returns the text of the first field with the given name, or null when none matches;
        /// later fields with that name are ignored.
        /// </summary>
        public string GetSingleFieldByName(string name)
        {
            for (int i = 0; i < nFieldCount; i++)
            {
                if (this.get_sFieldName(i) == name)
                    return this.get_sFieldText(i);
            }
            return null;
        }

        /// <summary>
        /// Scans every record and returns each one where at least one field contains query,
        /// compared case-insensitively by upper-casing both sides. An empty or null key searches
        /// all fields; otherwise only fields named key are searched. A record that throws is left
        /// out of the results, and its number and message go to errors instead. The current record
        /// is left at the last record visited.
        /// </summary>
        public List<SearchResult> SearchRecords(string query, string key, out List<Error> errors)
        {
            List<SearchResult> results = new List<SearchResult>();
            errors = new List<Error>();
            for (int recNum = 0; recNum < nRecordCount; recNum ++)
            {
                try
                {
                    // Setting the position throws when the library reports an error, which sends
                    // this record to the catch below.
                    this.nCurRecord = recNum;
                    List<int> fieldNumbers = new List<int>();
                    for (int fieldNum = 0; fieldNum < this.nFieldCount; fieldNum++)
                    {
                        if (String.IsNullOrEmpty(key) || this.get_sFieldName(fieldNum) == key)
                        {
                            if(this.get_sFieldText(fieldNum).ToUpper().Contains(query.ToUpper()))
                                fieldNumbers.Add(fieldNum);
                        }
                    }
                    if (fieldNumbers.Count > 0)
                    {
                        results.Add(new SearchResult(recNum, fieldNumbers));
                    }
                }
                catch (Exception exception)
                {
                    errors.Add(new Error(recNum, exception.Message));
                }
            }
            return results;
        }

        /// <summary>
        /// Closes any handle already held so opening another file does not leave the old one open;
        /// checkError then throws if the library reports an error, with the new handle already
        /// stored.
        /// </summary>
        public void Open(string fileName)
        {
            if (isoObj != IntPtr.Zero)
            {
                BIsoWrap.BISO_Close(isoObj);
            }
            isoObj = BIsoWrap.BISO_Create(fileName);
            checkError();
        }

        // Получение или установка номера текущей записи
        public int nCurRecord
        {
            get
            {
                return BIsoWrap.BISO_GetCurRecord(isoObj);
            }
            set
            {
                BIsoWrap.BISO_SetCurRecord(isoObj, value);
                checkError();
            }
        }
               
        /// <summary>
        /// Turns a nonzero library error code into an exception carrying the library's error text.
        /// </summary>
        private void checkError()
        {
            if (this.nErrorCode != 0)
                throw new Exception(sErrorText);
        }

        public void AddField(string fldName, string fldText)
        {
            BIsoWrap.BISO_AddField(isoObj, fldName, fldText);
        }

        /// <summary>
        /// Resetting the handle to zero makes a second Close do nothing.
        /// </summary>
        public void Close()
        {
            if (isoObj != IntPtr.Zero)
            {
                BIsoWrap.BISO_Close(isoObj);
            }
            isoObj = IntPtr.Zero;
        }

        public void RemoveFieldArray()
        {
            BIsoWrap.BISO_RemoveFieldArray(isoObj);
        }

        public string get_sFieldName(int nIndex)
        {
            string name;
            BIsoWrap.BISO_GetFieldName(isoObj, nIndex, out name);
            return name;
        }

        public string get_sFieldText(int nIndex)
        {
            IntPtr ptrText = IntPtr.Zero;
            // The library hands back the text as a BSTR pointer, which is converted to a managed
            // string here; a pointer left at zero gives null.
            BIsoWrap.BISO_GetFieldText(isoObj, nIndex, ref ptrText);
            return ptrText == IntPtr.Zero ? null : Marshal.PtrToStringBSTR(ptrText);
        }

        // Получение кода ошибки
        public int nErrorCode
        {
            get
            {
                return BIsoWrap.BISO_GetErrorCode(isoObj);
            }
        }

        // Кол-во полей в записи
        public int nFieldCount
        {
            get
            {
                return BIsoWrap.BISO_GetFieldCount(isoObj);
            }
        }

        // Кол-во записей в файле
        public int nRecordCount
        {
            get
            {
                return BIsoWrap.BISO_GetRecordCount(isoObj);
            }
        }

        // Получение текста ошибки
        public string sErrorText
        {
            get
            {
                string errorText;
                BIsoWrap.BISO_GetErrorText(isoObj, out errorText);
                return errorText;
            }
        }

        // Получение текущего изо-буфера
        public string sIsoBuffer
        {
            get
            {
                string isoBuffer;
                BIsoWrap.BISO_GetIsoBuffer(isoObj, out isoBuffer);
                return isoBuffer;
            }
        }

        // Получение исходного изо-буфера
        public string sOrigIsoBuffer
        {
            get
            {
                string origIsoBuffer;
                BIsoWrap.BISO_GetOrigIsoBuffer(isoObj, out origIsoBuffer);
                return origIsoBuffer;
            }
        }

        public List<Error> CheckFile()
        {
            return CheckFile(null);
        }

        /// <summary>
        /// Validates the file by reading every field name and text of every record and discarding
        /// the values. Any record whose positioning or reads throw adds one Error with its number
        /// and message, and the scan goes on.
        /// </summary>
        public List<Error> CheckFile(BackgroundWorker worker)
        {
            List<Error> errors = new List<Error>();
            DateTime date = DateTime.Now;
            for (int recNum = 0; recNum < nRecordCount; recNum++)
            {
                try
                {
                    this.nCurRecord = recNum;
                    for (int fieldNum = 0; fieldNum < this.nFieldCount; fieldNum++)
                    {
                        this.get_sFieldName(fieldNum);
                        this.get_sFieldText(fieldNum);
                    }
                }
                catch (Exception exception)
                {
                    errors.Add(new Error(recNum, exception.Message));
                }
                if (worker != null && DateTime.Now - date > reportInterval)
                {
                    // The percentage counts records done, with integer division rounding down; for
                    // example, record index 49 of 200 gives (50 * 100) / 200 = 25.
                    worker.ReportProgress((recNum + 1) * 100 / nRecordCount);
                    date = DateTime.Now;
                }
            }
            return errors;
        }

        /// <summary>
        /// Writes the stored buffer of each listed record to newFile in list order, so a number
        /// listed twice is written twice. If a record cannot be selected, newFile is closed and an
        /// exception naming the record number is thrown; records written before that stay in the
        /// file.
        /// </summary>
        public static void SaveSelected(CaltaTro isoFile, List<int> recNums, StreamWriter newFile)
        {
            foreach (int recNum in recNums)
            {
                try
                {
                    isoFile.nCurRecord = recNum;
                }
                catch (Exception exception)
                {
                    newFile.Close();
                    throw GenerateException(recNum, exception);
                }
                newFile.Write(isoFile.sIsoBuffer);
            }
        }

        /// <summary>
        /// Builds the message from the record number followed by the original message; the original
        /// exception object is not attached.
        /// </summary>
        private static Exception GenerateException(int i, Exception exception)
        {
            return new Exception("Запись № " + i + " " + exception.Message);
        }

        /// <summary>
        /// Copies every record whose number is not in recNums, keeping file order; Contains scans
        /// the list once per record.
        /// </summary>
        public static void SaveAllExceptSelected(CaltaTro isoFile, List<int> recNums, StreamWriter newFile)
        {
            for (int i = 0; i < isoFile.nRecordCount; i++)
            {
                if (!recNums.Contains(i))
                {
                    try
                    {
                        isoFile.nCurRecord = i;
                    }
                    catch (Exception exception)
                    {
                        newFile.Close();
                        throw GenerateException(i, exception);
                    }
                    newFile.Write(isoFile.sIsoBuffer);
                }
            }
        }

        /// <summary>
        /// Copies all records in order but writes replacement verbatim in place of record recNum;
        /// if recNum is outside 0 to nRecordCount - 1, no record is replaced.
        /// </summary>
        public static void SaveAllReplaceOne(CaltaTro isoFile, int recNum, string replacement, StreamWriter newFile)
        {
            for (int i = 0; i < isoFile.nRecordCount; i++)
            {
                if (i != recNum)
                {
                    try
                    {
                        isoFile.nCurRecord = i;
                    }
                    catch (Exception exception)
                    {
                        newFile.Close();
                        throw GenerateException(i, exception);
                    }
                    newFile.Write(isoFile.sIsoBuffer);
                }
                else
                {
                    newFile.Write(replacement);
                }
            }
        }

        public IsoFileScheme GetScheme()
        {
            return GetScheme(null);
        }

        /// <summary>
        /// Builds a field layout for the whole file. For each record, a per-record scheme lists
        /// each field name, marks it multi-valued when the name repeats within that record, and
        /// keeps its longest text length. That scheme is then merged into the total, raising Size
        /// to the maximum and setting IsMultiValued once any record had repeats.
        /// </summary>
        public IsoFileScheme GetScheme(BackgroundWorker worker)
        {
            IsoFileScheme totalScheme = new IsoFileScheme();
            DateTime date = DateTime.Now;
            for (int recNum = 0; recNum < nRecordCount; recNum++)
            {
                IsoFileScheme scheme = new IsoFileScheme();
                try
                {
                    this.nCurRecord = recNum;
                    string fieldName;
                    int fieldSize;
                    IsoFileField fieldScheme;
                    for (int fieldNum = 0; fieldNum < this.nFieldCount; fieldNum++)
                    {
                        fieldName = this.get_sFieldName(fieldNum);
                        // A field whose text comes back null throws here, and the empty catch
                        // below then leaves the whole record out of the scheme.
                        fieldSize = this.get_sFieldText(fieldNum).Length;
                        // A null lookup result is treated as a name not yet seen in this record.
                        fieldScheme = scheme[fieldName];
                        if (fieldScheme == null)
                            scheme.Add(new IsoFileField(fieldName, false, fieldSize));
                        else
                        {
                            fieldScheme.IsMultiValued = true;
                            if (fieldScheme.Size < fieldSize)
                                fieldScheme.Size = fieldSize;
                        }
                    }

                    IsoFileField totalField;
                    foreach (IsoFileField field in scheme)
                    {
                        totalField = totalScheme[field.Name];
                        if (totalField == null)
                            totalScheme.Add(field);
                        else
                        {
                            if (!totalField.IsMultiValued && field.IsMultiValued)
                                totalField.IsMultiValued = true;
                            if (totalField.Size < field.Size)
                                totalField.Size = field.Size;
                        }
                    }                    
                }
                catch
                {
                }
                if (worker != null && DateTime.Now - date > reportInterval)
                {
                    worker.ReportProgress((recNum + 1) * 100 / nRecordCount);
                    date = DateTime.Now;
                }
            }
            return totalScheme;
        }

        /// <summary>
        /// Lists the numbers of records holding more than one field with the given name, each
        /// followed by ", ", giving for example "3, 7, ". Records that throw are skipped.
        /// </summary>
        public string GetMultivaluedRecordsString(string name)
        {
            string records = "";
            for (int recNum = 0; recNum < nRecordCount; recNum++)
            {
                try
                {
                    this.nCurRecord = recNum;
                    if (this.GetFieldsByName(name).Count > 1)
                        records += nCurRecord.ToString() + ", ";
                }
                catch
                {
                }
            }
            return records;
        }
    }

    /// <summary>
    /// Holds one matching record number with the indexes of its matching fields; the constructor
    /// stores the given list itself, not a copy.
    /// </summary>
    public class SearchResult
    {
        public int RecordNumber;
        public List<int> FieldNumbers;

        public SearchResult(int recordNumber, List<int> fieldNumbers)
        {
            RecordNumber = recordNumber;
            FieldNumbers = fieldNumbers;
        }
    }

    // Единица
    public class Unit
    {
        // Конструктор
        public Unit()
        {
        }

        /// <summary>
        /// Always returns null; no Unit instance is created here.
        /// </summary>
        public static Unit Value
        {
            get { return null; }
        }
    }   
}
