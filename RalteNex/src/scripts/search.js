// Searches.aspx: gathers the SearchInput fields into LIVE_SEARCH's keys and puts the answered rows into the grid.
var sortColumn = '';
var sortDirection = 'ASC';
var searchTimer = null;

function XmlText(value) {
    return String(value == null ? '' : value).replace(/&/g, '&amp;').replace(/</g, '&lt;').replace(/>/g, '&gt;');
}

// one <Attribute> a SearchInput, its children in the order AjaxBroker.LiveSearch reads them
function SearchAttributes(inputs) {
    var xml = '<Attributes>';
    inputs.each(function () {
        var f = $(this);
        var children = [f.attr('Visibility'), f.attr('Editable'), f.attr('name'), f.attr('ColumnName'), f.attr('PredefinedValue'),
            f.attr('Composite'), f.attr('Field1'), f.attr('Field2'), f.attr('Delimiter'), f.attr('Position'),
            encodeURIComponent(f.val()), f.attr('FieldType'), f.attr('Field1Type'), f.attr('Field2Type')];
        xml += '<Attribute>' + $.map(children, function (c, i) { return '<a' + i + '>' + XmlText(c) + '</a' + i + '>'; }).join('') + '</Attribute>';
    });
    return xml + '</Attributes>';
}

function StartSearch(page) {
    var inputs = $('.SearchInput');
    var globalSearch = $('#GlobalSearch').val() || '';
    Ajax('LIVE_SEARCH', {
        Query: inputs.map(function () { return $(this).val().replace(/,/g, ' '); }).get().join(','),
        Column: inputs.map(function () { return $(this).attr('name'); }).get().join(','),
        visible: inputs.map(function () { return $(this).attr('Visibility'); }).get().join(','),
        SearchAttr: encodeURIComponent(SearchAttributes(inputs)),
        Pagination: $('#DropDownList1').val(),
        PageNumber: page,
        GlobalSearch: encodeURIComponent(globalSearch),
        SortColumn: sortColumn,
        SortDirection: sortDirection
    }, function (rows) {
        $('#SearchResultRows').html(rows);
    });
}

function SortColumn(name) {
    sortDirection = sortColumn === name && sortDirection === 'ASC' ? 'DESC' : 'ASC';
    sortColumn = name;
    $('.SortGlyph').removeAttr('src');
    $('#' + name.replace(/ /g, '_').replace(/([^\w-])/g, '\\$1') + '_image').attr('src', '../images/sort_asc.gif');
    StartSearch(1);
}

$(function () {
    if (!$('#SearchResultRows').length) return;
    $('.SearchInput').on('keyup', function () {
        clearTimeout(searchTimer);
        searchTimer = setTimeout(function () { StartSearch(1); }, 300);
    });
    $('#DropDownList1').on('change', function () { StartSearch(1); });
    StartSearch(1);
});
