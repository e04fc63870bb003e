/*
 * Stand-in for BVINITI2.dll, the native ISO 2709 reader that src/BIsoWrap.cs imports and that
 * can't be had here. Written from the calls of BIsoWrap and CaltaTro; it reads, checks and builds
 * ISO 2709 records for real. src/CaltaTro.csproj builds it with gcc into dlls/libBVINITI2.so, and
 * Mono finds it through the dllmap in src/CaltaTro.dll.config.
 * Records are held as code page 1251 bytes: strings come in as UTF-8 and go out as BSTRs.
 */
#include <iconv.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define DEFAULT_LEADER "00000nam  2200000   4500"

typedef struct
{
	char tag[3];
	char *text;
	size_t length;
} Field;

typedef struct
{
	char *data;
	size_t size;
	char fieldSeparator, recordSeparator;
	/* record i is data[starts[i] .. starts[i + 1]), its record separator included */
	size_t *starts;
	int count;
	int current;
	char leader[24];
	Field *fields;
	int fieldCount;
	int errorCode;
	char errorText[64];
	/* the last field text handed out, owned here */
	uint16_t *text;
} Iso;

static char *Convert(const char *to, const char *from, const char *in, size_t inLength, size_t *outLength)
{
	iconv_t cd = iconv_open(to, from);
	size_t capacity = inLength * 4 + 4, left = capacity;
	char *out = malloc(capacity), *o = out, *i = (char *) in;
	/* a byte that can't be converted is dropped */
	while (iconv(cd, &i, &inLength, &o, &left) == (size_t) -1 && inLength > 0)
	{
		i++;
		inLength--;
	}
	iconv_close(cd);
	*outLength = capacity - left;
	return out;
}

/* A BSTR as Mono reads and frees it: the byte length, the UTF-16 units, a 0 unit. */
static uint16_t *Bstr(const char *text, size_t length)
{
	size_t bytes;
	char *units = Convert("UTF-16LE", "CP1251", text, length, &bytes);
	char *result = calloc(1, 4 + bytes + 2);
	*(uint32_t *) result = (uint32_t) bytes;
	memcpy(result + 4, units, bytes);
	free(units);
	return (uint16_t *) (result + 4);
}

static void SetError(Iso *iso, int code, const char *format, int number)
{
	iso->errorCode = code;
	snprintf(iso->errorText, sizeof iso->errorText, format, number);
}

/* -1 when the width characters are not all digits */
static int ReadNumber(const char *s, int width)
{
	int result = 0;
	for (int i = 0; i < width; i++)
	{
		if (s[i] < '0' || s[i] > '9') return -1;
		result = result * 10 + s[i] - '0';
	}
	return result;
}

static void WriteNumber(char *s, int width, size_t number)
{
	char digits[16];
	snprintf(digits, sizeof digits, "%0*zu", width, number);
	memcpy(s, digits, width);
}

static void Split(Iso *iso)
{
	int count = 0;
	for (size_t i = 0; i < iso->size; i++)
	{
		if (iso->data[i] == iso->recordSeparator || i == iso->size - 1) count++;
	}
	free(iso->starts);
	iso->starts = malloc((count + 1) * sizeof(size_t));
	iso->starts[0] = 0;
	iso->count = 0;
	for (size_t i = 0; i < iso->size; i++)
	{
		if (iso->data[i] == iso->recordSeparator || i == iso->size - 1) iso->starts[++iso->count] = i + 1;
	}
}

static void AppendField(Iso *iso, const char *tag, size_t tagLength, const char *text, size_t length)
{
	iso->fields = realloc(iso->fields, (iso->fieldCount + 1) * sizeof(Field));
	Field *field = &iso->fields[iso->fieldCount++];
	memset(field->tag, ' ', 3);
	memcpy(field->tag, tag, tagLength < 3 ? tagLength : 3);
	field->text = malloc(length + 1);
	memcpy(field->text, text, length);
	field->length = length;
}

void BISO_RemoveFieldArray(Iso *iso)
{
	if (!iso) return;
	for (int i = 0; i < iso->fieldCount; i++) free(iso->fields[i].text);
	iso->fieldCount = 0;
}

void BISO_SetSeparator(Iso *iso, char fieldSeparator, char recordSeparator)
{
	if (!iso) return;
	iso->fieldSeparator = fieldSeparator;
	iso->recordSeparator = recordSeparator;
	Split(iso);
}

void *BISO_Create(const char *fileName)
{
	Iso *iso = calloc(1, sizeof(Iso));
	iso->current = -1;
	memcpy(iso->leader, DEFAULT_LEADER, 24);
	iso->fieldSeparator = 0x1E;
	iso->recordSeparator = 0x1D;
	if (fileName && *fileName)
	{
		FILE *file = fopen(fileName, "rb");
		if (file && fseek(file, 0, SEEK_END) == 0)
		{
			iso->size = ftell(file);
			iso->data = malloc(iso->size + 1);
			rewind(file);
			iso->size = fread(iso->data, 1, iso->size, file);
		}
		else SetError(iso, 1, "Cannot read the file", 0);
		if (file) fclose(file);
	}
	Split(iso);
	return iso;
}

void BISO_Close(Iso *iso)
{
	if (!iso) return;
	BISO_RemoveFieldArray(iso);
	free(iso->fields);
	free(iso->starts);
	free(iso->data);
	if (iso->text) free((char *) iso->text - 4);
	free(iso);
}

int BISO_GetErrorCode(Iso *iso)
{
	return iso ? iso->errorCode : 0;
}

int BISO_GetErrorText(Iso *iso, uint16_t **text)
{
	*text = iso ? Bstr(iso->errorText, strlen(iso->errorText)) : NULL;
	return BISO_GetErrorCode(iso);
}

int BISO_GetRecordCount(Iso *iso)
{
	return iso ? iso->count : 0;
}

int BISO_GetFieldCount(Iso *iso)
{
	return iso ? iso->fieldCount : 0;
}

int BISO_GetCurRecord(Iso *iso)
{
	return iso ? iso->current : -1;
}

/* Loads record number from its leader and directory into the field array. */
void BISO_SetCurRecord(Iso *iso, int number)
{
	if (!iso) return;
	if (number < 0 || number >= iso->count)
	{
		SetError(iso, 2, "Record %d is out of range", number);
		return;
	}
	iso->current = number;
	BISO_RemoveFieldArray(iso);
	const char *record = iso->data + iso->starts[number];
	int length = (int) (iso->starts[number + 1] - iso->starts[number]);
	if (record[length - 1] == iso->recordSeparator) length--;
	int base = 0, lengthWidth = 0, startWidth = 0;
	if (length >= 24)
	{
		base = ReadNumber(record + 12, 5);
		lengthWidth = ReadNumber(record + 20, 1);
		startWidth = ReadNumber(record + 21, 1);
	}
	if (base <= 24 || base > length || lengthWidth <= 0 || startWidth <= 0)
	{
		SetError(iso, 3, "Record %d has a damaged leader", number);
		return;
	}
	int entry = 3 + lengthWidth + startWidth;
	for (int p = 24; record[p] != iso->fieldSeparator; p += entry)
	{
		if (p + entry >= base)
		{
			BISO_RemoveFieldArray(iso);
			SetError(iso, 3, "Record %d has a damaged directory", number);
			return;
		}
		int fieldLength = ReadNumber(record + p + 3, lengthWidth);
		int start = ReadNumber(record + p + 3 + lengthWidth, startWidth);
		if (fieldLength < 0 || start < 0 || base + start + fieldLength > length)
		{
			BISO_RemoveFieldArray(iso);
			SetError(iso, 3, "Record %d has a field outside the record", number);
			return;
		}
		const char *text = record + base + start;
		if (fieldLength > 0 && text[fieldLength - 1] == iso->fieldSeparator) fieldLength--;
		AppendField(iso, record + p, 3, text, fieldLength);
	}
	memcpy(iso->leader, record, 24);
	iso->errorCode = 0;
	iso->errorText[0] = 0;
}

void BISO_GetFieldName(Iso *iso, int index, uint16_t **name)
{
	*name = iso && index >= 0 && index < iso->fieldCount ? Bstr(iso->fields[index].tag, 3) : NULL;
}

void BISO_GetFieldText(Iso *iso, int index, uint16_t **text)
{
	if (!iso || index < 0 || index >= iso->fieldCount) return;
	if (iso->text) free((char *) iso->text - 4);
	iso->text = Bstr(iso->fields[index].text, iso->fields[index].length);
	*text = iso->text;
}

void BISO_AddField(Iso *iso, const char *name, const char *text)
{
	if (!iso) return;
	size_t nameLength, textLength;
	char *name1251 = Convert("CP1251", "UTF-8", name, strlen(name), &nameLength);
	char *text1251 = Convert("CP1251", "UTF-8", text, strlen(text), &textLength);
	AppendField(iso, name1251, nameLength, text1251, textLength);
	free(name1251);
	free(text1251);
}

/* Builds the record from the field array, with the leader of the record as read. */
void BISO_GetIsoBuffer(Iso *iso, uint16_t **buffer)
{
	if (!iso) return;
	int lengthWidth = iso->leader[20] - '0', startWidth = iso->leader[21] - '0';
	int entry = 3 + lengthWidth + startWidth;
	size_t base = 24 + iso->fieldCount * entry + 1, length = base + 1;
	for (int i = 0; i < iso->fieldCount; i++) length += iso->fields[i].length + 1;
	char *record = malloc(length);
	memcpy(record, iso->leader, 24);
	WriteNumber(record, 5, length);
	WriteNumber(record + 12, 5, base);
	size_t start = 0;
	for (int i = 0; i < iso->fieldCount; i++)
	{
		Field *field = &iso->fields[i];
		char *p = record + 24 + i * entry;
		memcpy(p, field->tag, 3);
		WriteNumber(p + 3, lengthWidth, field->length + 1);
		WriteNumber(p + 3 + lengthWidth, startWidth, start);
		memcpy(record + base + start, field->text, field->length);
		start += field->length;
		record[base + start++] = iso->fieldSeparator;
	}
	record[base - 1] = iso->fieldSeparator;
	record[length - 1] = iso->recordSeparator;
	*buffer = Bstr(record, length);
	free(record);
}

void BISO_GetOrigIsoBuffer(Iso *iso, uint16_t **buffer)
{
	int n = iso ? iso->current : -1;
	*buffer = n >= 0 && n < iso->count ? Bstr(iso->data + iso->starts[n], iso->starts[n + 1] - iso->starts[n]) : NULL;
}
